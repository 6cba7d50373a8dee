/*
 * Swaps a player's held item on the server: DropHeld spawns a matching copy at the player's feet
 * and then destroys the held item, and Give uses it to clear the player's hands before spawning a
 * custom item and claiming it for the player.
 */
namespace LycansMods.Shared
{
    /// <summary>Server-authority held-item operations shared by generic itemized actions.</summary>
    public static class ItemHands
    {
        /// <summary>Drops the engine's concrete held item. Returns false when there is nothing recognized to drop.</summary>
        public static bool DropHeld(PlayerController player)
        {
            GameManager engine=GameManager.Instance; Fusion.NetworkRunner runner=engine!=null?engine.Runner:null; Item held=player!=null?player.Item:null;
            // This works only on the server's runner with an item in hand, and returns false
            // otherwise.
            if(runner==null||!runner.IsServer||held==null)return false;
            UnityEngine.Vector3 p=player.transform.position; UnityEngine.Quaternion q=player.transform.rotation; bool dropped=false;
            // A match is tried in this order: custom item key, then bullet, then potion, then the
            // first spawnable prefab of exactly the same type.
            string customKey=CustomItems.KeyOf(held);
            if(customKey!=null)
            { dropped=CustomItems.Spawn(customKey,p,q)!=null;
            } else if(held is BulletItem) { runner.Spawn(engine.bulletPrefab,p,q); dropped=true;
            } else { Potion potion=held as Potion;
              if(potion!=null)
              { Effect effect=EffectManager.GetEffect(potion.EffectIndex);
                // A potion is matched by the name of its effect in the engine's list, and the loop
                // index is copied so that the spawn callback captures a fixed value.
                for(int i=0;i<engine._potionEffects.Count&&!dropped;i++)
                if(engine._potionEffects[i].name==effect.name)
                { int localIndex=i; runner.Spawn(engine.potionPrefab,p,q,onBeforeSpawned:(_,no)=>no.GetComponent<Potion>().Init(localIndex,EffectManager.GetEffectIndex(effect))); dropped=true; }
              } else foreach(Item prefab in engine.spawnableItemPrefabs) if(prefab!=null&&prefab.GetType()==held.GetType()) { runner.Spawn(prefab,p,q); dropped=true; break; }
            }
            // The held item is destroyed only once a replacement has spawned, so the item is never
            // lost without a copy.
            if(!dropped)return false; held.DestroyItem(); return true;
        }

        public static void Give(PlayerController player,string key)
        {
            if(player==null)return;
            // If the held item cannot be dropped, the new item is still spawned but is not
            // claimed, so it is left lying at the player's position.
            bool dropped=player.Item==null||DropHeld(player);
            Item item=CustomItems.Spawn(key,player.transform.position,player.transform.rotation);
            if(item!=null&&dropped)item.Rpc_ClaimItem(player.Ref);
        }
    }
}
