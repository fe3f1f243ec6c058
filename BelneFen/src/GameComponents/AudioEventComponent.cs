/*
 * Starts and stops sound cues in response to animation messages, using a mapping held in the
 * component's creation data. HandleMessage passes an animation event name or an ended animation's
 * name to PlaySoundForMappedEvent, which either plays or stops the mapped cue. Cues flagged to
 * keep playing are tracked by name, so a later stop entry, a replay or Die can end them.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using AresInterop.NativeComponents;
using LitJson;

namespace BelneFen.GameComponents
{
	//-----------------------
	class AudioEventComponent : AresScriptComponent
	{
		/// <summary>
		/// Maps a sound name to the handle returned by PlaySoundCue, holding at most one handle per
		/// name.
		/// </summary>
		protected Dictionary<String, int> _LoopingSoundHandles = new Dictionary<string, int>();
		
		public AudioEventComponent(Entity e, string data) : base(e, data) {}

		public void Die()
		{
			// Iterates over a copy of the keys because StopLoopingSound removes entries during the
			// loop.
			foreach(String loopedSound in new List<String>(_LoopingSoundHandles.Keys))
			{
				StopLoopingSound(loopedSound);
			}
			_LoopingSoundHandles.Clear();
		}

		public override void Update( float t, float dt ){}

		//--------------------
		public override void HandleMessage( Message msg )
		{
			switch (msg.MessageType)
			{
				case "AnimationEvent":
					{
						string aName = (string)msg.Data["event_name"];
						PlaySoundForMappedEvent(aName);
						break;
					}
				case "AnimationEnded":
					{
						string aName = (string)msg.Data["anim_name"];
						PlaySoundForMappedEvent(aName);
						break;
					}
			}
		}

		//--------------------
		private void PlaySoundForMappedEvent( string eventName )
		{
			if (eventName == null)
				return;

			LitJson.JsonData soundMapData = null;
			// Event names with no entry in the creation data are ignored.
			if (_CreationData.SafeGet(eventName, ref soundMapData))
			{
				//[method, sound_to_play, keep_playing]
				AresInterop.Logger.Assert(soundMapData.IsArray && soundMapData[0].IsString 
					&& soundMapData[1].IsString && soundMapData[2].IsBoolean, 
					"Invalid sound config! " + soundMapData.ToJson());
				String method = (String) soundMapData[0];
				String soundName = (String) soundMapData[1];
				bool keepPlaying = (bool)soundMapData[2];
				switch(method)
				{
				case "play":
					{
						//In case a looping sound has already started, stop and replace
						StopLoopingSound(soundName);

						int soundHandle = Interop.PlaySoundCue(soundName);
						//Keep track of looping sounds so that they can be stopped in explicitly or when the dino dies
						if( soundHandle != -1 && keepPlaying )
						{
							// StopLoopingSound above already removed any earlier entry for this
							// name, so Add cannot hit a duplicate key. A handle of -1 is never
							// stored.
							_LoopingSoundHandles.Add(soundName, soundHandle);
						}
						break;
					}
				case "stop":
					{
						StopLoopingSound(soundName);
						break;
					}
				}
			}
		}

		//--------------------
		private void StopLoopingSound( string soundToStop)
		{
			if( _LoopingSoundHandles.ContainsKey( soundToStop ) )
			{
				Interop.StopSound( _LoopingSoundHandles[ soundToStop ] );
				_LoopingSoundHandles.Remove( soundToStop );
			}
		}
	}
}
