/*
 * Drives a dino's material tint: a hit starts a timed damage flash, and when that runs out the
 * mesh and all its attached entities switch to a slow or plain material by swapping a suffix on
 * their material names. DoImpact starts the flash, and Update counts it down and calls
 * DetermineMaterialToUse. Every material change goes through ChangeMaterialMode, which remembers
 * the suffix now in use.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using LitJson;

using AresInterop;
using AresInterop.NativeComponents;

using BelneFen.GameComponents.Dinos;

namespace BelneFen.GameComponents {
	public class DinoEffectComponent : AresScriptComponent {
		OgreEntityComponent		_OgreEnt;
		DinoState				_DinoState;
		string					_MeshName;
		float					_CurrentFlashTime = 0f;
		float					_FlashDuration	  = 0.5f;
		int						_SlowCount		  = 0;
		List<EffectMods>		_ActiveEffects	  = new List<EffectMods>();
		public  List<EffectMods>
								ActiveEffects     { get { return _ActiveEffects; } }
		string					_CurrentSuffix     = "";
		public  string			CurrentSuffix     { get { return _CurrentSuffix; } }

		/// <summary>
		/// Still true at exactly zero, so the flash ends only once the timer goes negative; the
		/// timer also starts at zero.
		/// </summary>
		public  bool			IsFlashing        { get { return _CurrentFlashTime >= 0; } }

		public DinoEffectComponent(Entity e, string data) :base(e,data) { }
		public override void Init() {
			_CreationData.SafeGet("mesh_name", ref _MeshName);
			_DinoState				= Parent.As<DinoState>();
			_OgreEnt				= Parent.As<OgreEntityComponent>();
			_FlashDuration			= Json.ReadFloat(_CreationData, "flash_duration",
											Config.ReadDefaultFloat<DinoEffectComponent>("flash_duration"));
		}
        public void ChangeMaterialMode(string asNewSuffix) {
			// A repeated suffix causes no swap; the old suffix is needed to find the current
			// material names, so it is stored after every call.
			if(_CurrentSuffix != asNewSuffix) {
				Logger.Assert(_OgreEnt != null && _DinoState != null, "Trying to swap materials for a dino that no longer exists!");
				Logger.Trace("Changing material suffix for " + _OgreEnt.Name + " from \"" + _CurrentSuffix + "\" to \"" + asNewSuffix + "\"");
				_OgreEnt.SwapMaterialSuffix(_CurrentSuffix, asNewSuffix, _MeshName);
				foreach(Entity attachment in _DinoState.AttachedEntities) {
					OgreEntityComponent[] attachedEnts = attachment.AsAll<OgreEntityComponent>();
					if(attachedEnts != null)
						foreach(OgreEntityComponent oec in attachedEnts)
							oec.SwapMaterialSuffix(_CurrentSuffix, asNewSuffix, null);
				}
			}
			_CurrentSuffix		= asNewSuffix;
        }
		public void DetermineMaterialToUse() {
			if(IsFlashing)
				ChangeMaterialMode("_Damage");
			else {
				bool isSlow = false;
				// Damage takes priority over slow; one active SlowComponent is enough, and the
				// loop stops at the first one found.
				var slows = Parent.AsAll<SlowComponent>();
				if(slows != null)
					for(int i = 0; i < slows.Length && !isSlow; i++)
						isSlow = slows[i].IsActive;
				ChangeMaterialMode( isSlow ? "_Slow" : "");
			}
		}
        public void DoImpact() {
			_CurrentFlashTime	= _FlashDuration;
			ChangeMaterialMode("_Damage");
        }
		/// <summary>
		/// With a 0.5 flash and dt of 0.2, the timer goes 0.3, 0.1, -0.1, and the third update
		/// switches away from the damage material.
		/// </summary>
		public override void Update(float t, float dt) {
			// Zero or negative steps leave the flash timer untouched.
			if(dt <= 0) return;
			if(_OgreEnt != null && IsFlashing) {
				_CurrentFlashTime -= dt;
				DetermineMaterialToUse();
			}
		}
		public override void HandleMessage(Message msg) { }

		/// <summary>
		/// Returns the damage material file, then the slow one, from the creation JSON, leaving out
		/// any key that is absent.
		/// </summary>
		static string[] Load(string asType, string asData) {
			JsonData jsonData	= JsonMapper.ToObject(asData);
			List<string> mats	= new List<string>();
			string file			= null;
			if(jsonData.SafeGet("damage_mat_file", ref file))
				mats.Add(file);
			if(jsonData.SafeGet("slow_mat_file", ref file))
				mats.Add(file);
			return mats.ToArray();
		}
	}
}
