/*
 * Registers before and after steps on the vote-end hook pipeline, each wrapping the raw data in a
 * VoteContext; NewData gives the default data, with empty weights and cancel set to false.
 */
using System;
namespace LycansMods.Shared{public static class VoteRules{public const string Method="GameManager.EndVote";
public static void Before(int priority,string owner,System.Action<VoteContext>step){HookPipeline.Register(Method,priority,owner,HookPhase.Before,d=>step(new VoteContext(d)));}
public static void After(int priority,string owner,System.Action<VoteContext>step){HookPipeline.Register(Method,priority,owner,HookPhase.After,d=>step(new VoteContext(d)));}
public static System.Collections.Generic.IDictionary<string,object> NewData(){return new System.Collections.Generic.Dictionary<string,object>{["weights"]=new System.Collections.Generic.Dictionary<int,int>(),["cancel"]=HookPipeline.False};}
}}
