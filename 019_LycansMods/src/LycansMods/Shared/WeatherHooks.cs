/*
 * Shares weather state between separately loaded plugins through AppDomain data slots under fixed
 * keys. Register appends a Hashtable entry to a list that is created the first time it is read. A
 * weather provider calls Publish to store getter and force delegates, which Current, Force and
 * ForceNext then call. Before publication, Current returns −1 and the force calls do nothing. A
 * temperature override is stored as a delegate, and a missing override or temperature value reads
 * as NaN.
 */
using System;
namespace LycansMods.Shared
{ public static class WeatherHooks
    { const string RegistryKey="lycans.weather.extra";
      const string CurrentKey="lycans.weather.current";
      const string ForceKey="lycans.weather.force";
      const string ForceNextKey="lycans.weather.forceNext";
      const string TemperatureOverrideKey="lycans.weather.temperatureOverride";
      const string TemperatureKey="lycans.weather.temperature";
      public static void Register(int id,string name,string label,int baseType,bool nightOnly,System.Func<int>weight,System.Collections.Generic.Dictionary<string,float>overrides)
      { System.Collections.Hashtable entry=new System.Collections.Hashtable();
        // Each entry uses the fixed keys id, name, label, base, nightOnly, weight and overrides,
        // which any reader of Registry must use too.
        entry["id"]=id;entry["name"]=name;entry["label"]=label;entry["base"]=baseType;entry["nightOnly"]=nightOnly;
        entry["weight"]=weight;entry["overrides"]=overrides;
        Registry().Add(entry);
      }
      public static System.Collections.ArrayList Registry()
      { System.Collections.ArrayList list=AppDomain.CurrentDomain.GetData(RegistryKey) as System.Collections.ArrayList;
        if(list==null){list=new System.Collections.ArrayList();AppDomain.CurrentDomain.SetData(RegistryKey,list);}
        return list;
      }
      /// <summary>
      /// Returns −1 when no provider has published a getter.
      /// </summary>
      public static int Current{get{System.Func<int>get=AppDomain.CurrentDomain.GetData(CurrentKey) as System.Func<int>;return get==null?-1:get();}}
      public static void Force(int id){System.Action<int>force=AppDomain.CurrentDomain.GetData(ForceKey) as System.Action<int>;if(force!=null)force(id);}
      public static void ForceNext(int id){System.Action<int>force=AppDomain.CurrentDomain.GetData(ForceNextKey) as System.Action<int>;if(force!=null)force(id);}
      public static void OverrideTemperature(System.Func<float>temperature)
      { AppDomain.CurrentDomain.SetData(TemperatureOverrideKey,temperature);
      }
      public static float TemperatureOverride
      { get{System.Func<float>get=AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as System.Func<float>;return get==null?float.NaN:get();}}
      public static float Temperature
      { get{object value=AppDomain.CurrentDomain.GetData(TemperatureKey);return value is float?(float)value:float.NaN;}}
      public static void Publish(System.Func<int>current,System.Action<int>force,System.Action<int>forceNext)
      { AppDomain.CurrentDomain.SetData(CurrentKey,current);
        AppDomain.CurrentDomain.SetData(ForceKey,force);
        AppDomain.CurrentDomain.SetData(ForceNextKey,forceNext);
      }
    }
}
