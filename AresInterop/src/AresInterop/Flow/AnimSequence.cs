/*
 * Reads animation sequences from JSON config and drives them on a Panel. Each AnimInfo names one
 * animation, either on the whole scene (null EntityName) or on a named entity, with an optional
 * delay before it plays. AnimSequence splits its entries into ones that play at once and delayed
 * ones. Start plays the immediate entries and arms the queue; Update must then be called each
 * frame with the elapsed time to fire the delayed entries as their waits run out. The last entry
 * in the config is kept so that an animation-ended message matching it can lead to
 * StartNextSequence.
 */
namespace AresInterop.Flow
{
   public class AnimInfo
   {
      //Either an animation on the main actor, or name of the entity
      //to which this animation belongs.
      public string AnimName, EntityName;

      /// <summary>
      /// WaitTime is in the same units as the dt passed to AnimSequence.Update; PassedTime builds
      /// up there until it reaches WaitTime, and ResetAnim and DisableAnim set it back to zero.
      /// </summary>
      public float WaitTime, PassedTime;

      public void ReadFromConfig(LitJson.JsonData configInfo)
      {
         // Reset first so a re-read leaves no stale delay; the plain-string and two-string forms
         // keep WaitTime 0, which makes the entry play at once.
         WaitTime = PassedTime = 0;
         if(configInfo.IsArray)
         {
            Logger.Assert(configInfo.Count == 2 || configInfo.Count == 3, "AnimInfo must have a size 2 or 3 array with format [entity, anim] or [anim, delay] or [entity, anim, delay]");

            //If there are 3 elements, we're dealing with an entity 
            //with wait time between animating. If it is 2, we're linking animations,
            //but we still need to make sure that the second element in the array isn't an
            //animation (vs. a wait time). 
            if (configInfo.Count == 3)
            {
               // Three elements are [entity, anim, delay], e.g. ["door", "open", 2] plays open on
               // door after a wait of 2.
               AnimName = configInfo[1].ToString();
               EntityName = configInfo[0].ToString();
               WaitTime = (float)configInfo[2];
            }
            else if (configInfo.Count == 2 && configInfo[1].IsString)
            {
               // Two strings, e.g. ["door", "open"], are entity then animation, with no delay.
               AnimName = configInfo[1].ToString();
               EntityName = configInfo[0].ToString();
            }
            else
            {
               // Any other two-element array is [anim, delay], e.g. ["idle", 1.5] plays scene
               // animation idle after 1.5.
               EntityName = null;
               AnimName = configInfo[0].ToString();
               WaitTime = (float)configInfo[1];
            }
         }
         else if(configInfo.IsString)
         {
            AnimName = configInfo.ToString();
            EntityName = null;
         }
         else
         {
            // Any other node, such as an object or a number, leaves both names null, and the
            // assert below always fails because configInfo is not a string in this branch.
            AnimName = null;
            EntityName = null;
            Logger.Assert(configInfo.IsString, "Invalid AnimInfo given for AnimInfo: " + configInfo.ToJson());
         }
      }



      /// <summary>
      /// Both the animation name and the message's entity_name must match by string equality, so an
      /// entity entry never matches a scene message.
      /// </summary>
      public bool CheckAnimationEndedMsg(string asAnimName, LitJson.JsonData aData)
      {

         if (asAnimName == AnimName)
         {
            string entityName = null;

            //If the animation has no entity name, the message must also have no entity name. 
            aData.SafeGet("entity_name", ref entityName);
            if (entityName == EntityName)
            {
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// Picks the scene or entity call by whether EntityName is null, then zeroes PassedTime so a
      /// delayed entry waits its full WaitTime again.
      /// </summary>
      public void ResetAnim(Panel aParent, bool abStopAnim = true)
      {
         if (EntityName == null)
         {
            aParent.ResetOgreSceneAnim(AnimName, abStopAnim);
         }
         else
         {
            aParent.ResetOgreEntityAnim(EntityName, AnimName, abStopAnim);
         }
         PassedTime = 0;
      }

      public void DisableAnim(Panel aParent)
      {
         if (EntityName == null)
         {
            aParent.DisableOgreSceneAnim(AnimName);
         }
         else
         {
            aParent.DisableOgreEntityAnim(EntityName, AnimName);
         }
         PassedTime = 0;
      }

      public bool GetLooping(Panel aParent)
      {
         if (EntityName == null)
         {
            return aParent.GetSceneAnimLooping(AnimName);
         }
         else
         {
            return aParent.GetEntityAnimLooping(EntityName, AnimName);
         }
      }

      public void SetLooping(Panel aParent, bool abShouldLoop)
      {
         if (EntityName == null)
         {
            aParent.SetSceneAnimLooping(AnimName, abShouldLoop);
         }
         else
         {
            aParent.SetEntityAnimLooping(EntityName, AnimName, abShouldLoop);
         }
      }

      /// <summary>
      /// Called from Start for immediate entries and from Update for delayed ones, which uses the
      /// default false.
      /// </summary>
      public void PlayAnim(Panel aParent, bool abStopAnims = false)
      {
         if (EntityName == null)
         {
            aParent.PlayOgreSceneAnim(AnimName, abStopAnims);
         }
         else
         {
            aParent.PlayOgreEntityAnim(EntityName, AnimName, abStopAnims);
         }
      }
   }

   /// <summary>
   /// NeedsToPlayQueuedAnims is true from Start until every queued entry has fired, or until
   /// DisableAllAnims or a stopping ResetAllAnims clears it.
   /// </summary>
   public class AnimSequence
   {
      public AnimInfo[] AnimList, QueuedAnims;
      public string NextSequence;
      public bool DisableLooping, NeedsToPlayQueuedAnims;

      /// <summary>
      /// This is the last entry in config order, whether immediate or queued, and only it decides
      /// when the sequence counts as ended.
      /// </summary>
      AnimInfo _LastAnim;
      public AnimInfo LastAnim {get { return _LastAnim; } }

      public string SequenceName;

      public AnimSequence(string name, LitJson.JsonData data)
      {
         // Set before ReadFromConfig because its assert messages include SequenceName.
         SequenceName = name;
         ReadFromConfig(data);
      }

      public void ReadFromConfig(LitJson.JsonData configInfo)
      {
         bool hasMultipleAnims = false;
         configInfo.SafeGet("has_multiple_anims", ref hasMultipleAnims);

         configInfo.SafeGet("next", ref NextSequence);
         configInfo.SafeGet("disable_looping", ref DisableLooping);

         //Two temporary lists, we need to interpret them..
         System.Collections.Generic.List<AnimInfo> animList = new System.Collections.Generic.List<AnimInfo>();
         System.Collections.Generic.List<AnimInfo> queuedList = new System.Collections.Generic.List<AnimInfo>();

         //Uses the has_multiple_anims tag to determine if the sequence has multiple anims 
         //or if it's only a single one. 
         if (hasMultipleAnims)
         {
            //This node should be an array 
            LitJson.JsonData anims = null;
            Logger.Assert(configInfo.SafeGet("anim", ref anims), "Could not find animation list for this sequence! Sequence: " + SequenceName);
            Logger.Assert(anims.IsArray, "Anims must be listed as an array if has_multiple anims is set to true! Sequence: " + SequenceName);

            //For each animation node, create an anim info and add it to our list. 
            for (int i = 0; i < anims.Count; ++i)
            {
               AnimInfo info = new AnimInfo();
               info.ReadFromConfig(anims[i]);

               // A positive delay sends the entry to the queue, e.g. anim ["a", ["b", 2]] puts a
               // in AnimList and b in QueuedAnims, and b becomes LastAnim.
               if (info.WaitTime > 0)
               {
                  queuedList.Add(info);
               }
               else
               {
                  animList.Add(info);
               }

               //grab the last animation in the list - we need to handle it specially. 
               if (i + 1 == anims.Count)
               {
                  _LastAnim = info;
               }
            }
         }
         else
         {
            //This node can be an array of format ["entityName", "animationName"]
            //or just a simple string with an animation name, or a node
            //with the animation name as a child.
            LitJson.JsonData anim = null;
            // A bare string or array is itself the animation, so a sequence can be written as just
            // "walk" or ["door", "open"].
            if (configInfo.IsString || configInfo.IsArray)
            {
               anim = configInfo;
            }
            else
            {
               Logger.Assert(configInfo.SafeGet("anim", ref anim), "Could not find animation for this sequence! Sequence: " + SequenceName);
            }

            AnimInfo info = new AnimInfo();
            info.ReadFromConfig(anim);
            if (info.WaitTime > 0)
            {
               queuedList.Add(info);
            }
            else
            {
               animList.Add(info);
            }
            _LastAnim = info;
         }

         // New arrays are built on each call, so re-reading replaces all earlier entries.
         AnimList = animList.ToArray();
         QueuedAnims = queuedList.ToArray();
      }

      public void DisableLoopingOnAllAnimations(Panel aParent)
      {
         for (int i = 0; i < AnimList.Length; ++i)
         {
            AnimList[i].SetLooping(aParent, false);
         }
         for (int i = 0; i < QueuedAnims.Length; ++i)
         {
            QueuedAnims[i].SetLooping(aParent, false);
         }
      }

      public bool CheckAnimationEndedMsg(string asAnimName, LitJson.JsonData aData)
      {
         // Only the last entry is checked, so end messages for earlier entries are ignored.
         return LastAnim.CheckAnimationEndedMsg(asAnimName, aData);
      }

      public void StartNextSequence(Panel aParent)
      {
         if (NextSequence != null)
         {
            aParent.StartAnimSequence(NextSequence, false);
         }
      }

      /// <summary>
      /// Only immediate entries play here. A restart replays queued entries only after
      /// ResetAllAnims or DisableAllAnims has zeroed their PassedTime; otherwise Update finds them
      /// already played.
      /// </summary>
      public void Start(Panel aParent, bool abStopAnims = false)
      {
         for (int i = 0; i < AnimList.Length; ++i)
         {
            AnimList[i].PlayAnim(aParent, abStopAnims);
         }

         NeedsToPlayQueuedAnims = true;
      }

      public void ResetAllAnims(Panel aParent, bool abStopAnims = true)
      {
         for (int i = 0; i < AnimList.Length; ++i)
         {
            AnimList[i].ResetAnim(aParent, abStopAnims);
         }
         for (int i = 0; i < QueuedAnims.Length; ++i)
         {
            QueuedAnims[i].ResetAnim(aParent, abStopAnims);
         }
         // Only a stopping reset cancels the queue. Without it, a queue that was still pending
         // keeps running, and its entries restart their wait from zero.
         if (abStopAnims)
         {
            NeedsToPlayQueuedAnims = false;
         }
      }

      public void DisableAllAnims(Panel aParent)
      {
         for (int i = 0; i < AnimList.Length; ++i)
         {
            AnimList[i].DisableAnim(aParent);
         }
         for (int i = 0; i < QueuedAnims.Length; ++i)
         {
            QueuedAnims[i].DisableAnim(aParent);
         }

         NeedsToPlayQueuedAnims = false;
      }

      /// <summary>
      /// Example: WaitTime 1.0 with dt 0.4 per call gives PassedTime 0.4, 0.8, 1.2, so the
      /// animation plays on the third call; the fourth call finds nothing waiting and clears the
      /// flag. An empty queue clears it on the first call.
      /// </summary>
      public void Update(float dt, Panel aParent)
      {
         if (!NeedsToPlayQueuedAnims)
            return;

         bool allAnimsPlayed = true;

         for (int i = 0; i < QueuedAnims.Length; ++i)
         {
            // An entry still counts as unplayed in the call where it fires, so the flag clears one
            // call after the last entry plays.
            if (QueuedAnims[i].PassedTime < QueuedAnims[i].WaitTime)
            {
               allAnimsPlayed = false;
               QueuedAnims[i].PassedTime += dt;
               if (QueuedAnims[i].PassedTime >= QueuedAnims[i].WaitTime)
               {
                  QueuedAnims[i].PlayAnim(aParent);
               }
            }
         }

         if (allAnimsPlayed)
         {
            NeedsToPlayQueuedAnims = false;
         }
      }

   }
}
