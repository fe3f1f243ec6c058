using AresInterop;
using BelneFen.GameComponents;
using LitJson;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneFen
{
	public class GopherVO
	{
		#region Singleton
		private static GopherVO s_Instance;
		public static GopherVO Instance
		{
			get
			{
				return s_Instance;
			}
		}
		#endregion

		#region Class: AvatarQueuedVO [internal]
		//holds the data to be played back after the cooldown finishes
		private class AvatarVOQueueData
		{
			public string nextVO;
			public float playDelay;
			public bool shouldInterrupt;
		}
		#endregion

		#region Variables
		/// <summary>
		/// -1 means no avatar VO is playing. UpdateAvatarVOState resets it once the sound has
		/// finished.
		/// </summary>
		private int _currentPlayingAvatarVO = -1;
		private string _currentPlayingAvatarVOname = "";

		private AvatarVOQueueData _queuedVO = null;
		private bool _HavePlayedFirstOrderVO = false;

		//VO SYSTEM!  yay
		private float _ClickResponseCooldown = 20.0f;
		private float _ClickResponseTimer    = 0.0f;
		private Dictionary<string, float> _VOCooldowns = new Dictionary<string, float>(); //timers for cooldown after playing for that VO
		private Dictionary<string, float> _VOCooldownTimers = new Dictionary<string, float>();
		#endregion



		#region Public Interface
		public bool IsPlayingAvatarVO
		{
			get { return Interop.IsSoundPlaying(_currentPlayingAvatarVO); }
		}

		public bool HasQueuedVO
		{
			get { return _queuedVO != null; }
		}


		//static INIT call to prep the static class
		public static void Init()
		{
			s_Instance = new GopherVO();
			Instance.Reset();
		}

		//general reset call, handles resetting data on a per-level load basis
		public void Reset()
		{
			Config.Instance["gameconfig"].SafeGet("click_response_cooldown", ref _ClickResponseCooldown);
			_ClickResponseTimer = 0.0f;  //clear this out in case we received bad data
		}

		public void Update(float dt)
		{
			if (Panels.Game.Instance.IsPaused)
			{
				return;
			}

			//Update Cooldown timers
			
			var cachedKeys = new string[_VOCooldownTimers.Keys.Count];
			_VOCooldownTimers.Keys.CopyTo(cachedKeys, 0);
			foreach (var key in cachedKeys)
			{
				// Timers stop at or just below zero rather than being removed. A cooldown check
				// treats anything above the requested delay as still cooling.
				if (_VOCooldownTimers[key] > 0.0f)
				{
					_VOCooldownTimers[key] -= dt;
				}
			}


			if (_ClickResponseTimer > 0.0f)
			{
				_ClickResponseTimer -= dt;
			}
			

			//Update Avatar Sound Effect state
			UpdateAvatarVOState(dt);
		}

		public void PlayTowerVoiceOver(string cueName) 
		{
			if (IsPlayingAvatarVO || HasQueuedVO || Panels.Game.Instance.IsPaused)
			{
				return;
			}

			Interop.PlaySoundCue(cueName);
			Interop.PlaySoundCue(cueName + "_stinger");
		}
		#endregion


		#region VO Functions
		//this function is an intermediary that gets the equipment suffix
		private void PlayAvatarSoundCue(string asSoundCue)
		{
			if (!GameConfig.Instance.AVATAR_VO_ENABLED || Panels.Game.Instance.IsPaused)
			{
				return;
			}

			if (BelneFen.GameComponents.LevelState.Exists && LevelState.Instance.Avatar != null)
			{
				var modifier = LevelState.Instance.Avatar.EquipmentVOType;

				if (modifier != null)
				{
					// The equipment-specific variant ("cue:modifier") is tried first. The plain
					// cue plays when that yields -1.
					_currentPlayingAvatarVO = Interop.PlaySoundCue(asSoundCue + ":" + modifier);
				}
			}

			if (_currentPlayingAvatarVO == -1)
			{
				_currentPlayingAvatarVO = Interop.PlaySoundCue(asSoundCue);
			}
			_currentPlayingAvatarVOname = asSoundCue;

			//Cooldown on all sound effects played through here.
			if (_VOCooldowns.ContainsKey(asSoundCue) && _VOCooldowns[asSoundCue] > 0)
			{
				if (!_VOCooldownTimers.ContainsKey(asSoundCue))
				{
					_VOCooldownTimers.Add(asSoundCue, _VOCooldowns[asSoundCue]);
				}
				else
				{
					_VOCooldownTimers[asSoundCue] = _VOCooldowns[asSoundCue];
				}
			}
		}
		
		//this function updates the avatar audio state (obviously)
		private void UpdateAvatarVOState(float dt)
		{
			if (!IsPlayingAvatarVO)
			{
				_currentPlayingAvatarVO = -1;
			}


			if (HasQueuedVO)
			{
				//can we play it?
				if (_currentPlayingAvatarVO == -1 || _queuedVO.shouldInterrupt)
				{
					//decrement timer
					_queuedVO.playDelay -= dt;


					//early initiation of the interrupt sound, attempts to dovetail a single-word vocal with Gilly talking
					if (_currentPlayingAvatarVO != -1 && _queuedVO.playDelay < 0.5f && _queuedVO.shouldInterrupt)
					{
						Logger.Log("GopherVO: Playing interrupt VO");

						Interop.FadeSoundOut(_currentPlayingAvatarVO, 0.1f, true);
						_currentPlayingAvatarVO = -1;
					}


					//play?
					if (_queuedVO.playDelay <= 0)
					{
						PlayAvatarSoundCue(_queuedVO.nextVO);

						_queuedVO = null;
					}
				}
			}

		}
		#endregion



		#region Public VO Interface
		//return true if you played on time
		public bool PlayAvatarVO(string asVOSoundEffect)
		{
			if (!GameConfig.Instance.AVATAR_VO_ENABLED || asVOSoundEffect == null || asVOSoundEffect == "" || !Interop.SoundExists(asVOSoundEffect))
			{
				return false;
			}


			//update the state to make sure we don't fudge up.
			UpdateAvatarVOState(0);


			//fetch metadata
			string voRule  = "discard";  //illogical default, overridden by the "sounds" config.
			float  voDelay = 0;
			float  voCooldown = 0;
			JsonData soundConfig = null;
			if (Config.Instance["sounds"].SafeGet(asVOSoundEffect, ref soundConfig))
			{
				soundConfig.SafeGet("vo_rule", ref voRule);
				soundConfig.SafeGet("vo_delay", ref voDelay);
				soundConfig.SafeGet("vo_cooldown", ref voCooldown);

				if (!_VOCooldowns.ContainsKey(asVOSoundEffect))
				{
					_VOCooldowns.Add(asVOSoundEffect, voCooldown);
				}
			}

			//handle cooldown exit
			if (_VOCooldownTimers.ContainsKey(asVOSoundEffect) && voDelay <= _VOCooldownTimers[asVOSoundEffect])
			{
				return false;
			}



			//store data and queue it.
			//right now (8-8-13) we only allow a single VO to queue at a time!  Queueing more requires a queue of queued VOs,
			//which seems somewhat unnecessary since the odds of hitting it are remote?  tenative.  can upgrade later
			if (!IsPlayingAvatarVO && !HasQueuedVO)
			{
				//tentative is figuring out whether we want quotes that just pop up out of nowhere?  or we could
				//make all the logic queue it up.
				if (voDelay <= 0)
				{
					PlayAvatarSoundCue(asVOSoundEffect);
				}
				else
				{
					//record...
					_queuedVO = new AvatarVOQueueData();
					_queuedVO.nextVO           = asVOSoundEffect;
					_queuedVO.playDelay        = voDelay;
					_queuedVO.shouldInterrupt  = false;
				}

				// Returns true even when the cue is only queued with a delay.
				return true;
			}

			//ignore requests from vo's if it's already playing or queued.
			if (_currentPlayingAvatarVOname == asVOSoundEffect || (HasQueuedVO && _queuedVO.nextVO == asVOSoundEffect))
			{
				return false;
			}


			//HasQueuedVO or IsPlayingAvatarVO is true, so...
			switch (voRule)
			{
				case "interrupt" :
					// Interrupts need at least 0.5 s so the fade-out window in UpdateAvatarVOState
					// can run.
					if (voDelay < 0.5f)  //0.5f is hardcoded for highest quality results. 
					{
						voDelay = 0.5f;
					}

					_queuedVO                  = new AvatarVOQueueData();
					_queuedVO.nextVO           = asVOSoundEffect;
					_queuedVO.playDelay        = voDelay;
					_queuedVO.shouldInterrupt  = true;
					break;
				case "delay" :
					//drop this message if something's queued!
					if (HasQueuedVO)
					{
						return false;
					}

					_queuedVO                  = new AvatarVOQueueData();
					_queuedVO.nextVO           = asVOSoundEffect;
					// A delayed line waits at least 2 s behind the current one.
					_queuedVO.playDelay        = Math.Max(2.0f, voDelay);
					_queuedVO.shouldInterrupt  = false;
					break;
				case "discard" :
				default :
					return false;  //DO NOTHING!
			}

			return true;
		}


		public void CheckVOEvent(string asEventName, bool abIsClickEvent = false)
		{
			if (abIsClickEvent && _ClickResponseTimer > 0.0f)
			{
				return;
			}

			if (asEventName == "avatar_ordersReceivedVO")
			{
				// The first-orders line plays once per GopherVO instance. Reset does not clear
				// this flag.
				if (_HavePlayedFirstOrderVO)
				{
					return;
				}

				_HavePlayedFirstOrderVO = true;
			}
			
			PlayAvatarVO(asEventName);
			
			// The click cooldown starts even if PlayAvatarVO rejected the cue.
			if (abIsClickEvent)
			{
				_ClickResponseTimer = _ClickResponseCooldown;
			}
		}
		#endregion
	}
}
