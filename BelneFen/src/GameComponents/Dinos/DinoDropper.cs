/*
 * Spawns dinos with a delayed drop: a config list becomes dropper entities placed along the level
 * path, and each one waits its own random delay before creating the real dino at its spot and
 * removing itself. Setup must run on each dropper, because Update does nothing until it supplies a
 * drop type. Setup also adds the dino to its wave's remaining count before the actual spawn.
 */
using System.Collections;
using LitJson;
using AresInterop;
using AresInterop.NativeComponents;
using Microsoft.Xna.Framework;

namespace BelneFen.GameComponents.Dinos {
	public class DinoDropper : AresScriptComponent {
		float			_DropDelay;
		string			_DropType;
		int				_WaveNum;
		public static void DropMultipleDinosFromConfig(JsonData aDinoList, JsonData aExtraConfig) {
			int		waveNum		= 0;
			float	distOverride = 0f;
			float	distCenter	= 0f;
			float	delayMin	= 0f;
			float	delayMax	= 0f;
			aExtraConfig.SafeGet("wave_num", ref waveNum);
			// An array supplies both arguments to Utils.RandomFloat; a single number sets only the
			// second, leaving the first at zero.
			if(aExtraConfig.Contains("spawn_distance") && aExtraConfig["spawn_distance"].IsArray) {
				distOverride	= (float)aExtraConfig["spawn_distance"][0];
				distCenter		= (float)aExtraConfig["spawn_distance"][1];
			} else
				aExtraConfig.SafeGet("spawn_distance", ref distCenter);
			// Same two forms for the delay: an array gives both bounds, and a lone number sets
			// only the second, with the first left at zero.
			if(aExtraConfig.Contains("spawn_delay") && aExtraConfig["spawn_delay"].IsArray) {
				delayMin		= (float)aExtraConfig["spawn_delay"][0];
				delayMax		= (float)aExtraConfig["spawn_delay"][1];
			} else
				aExtraConfig.SafeGet("spawn_delay", ref delayMax);
			Vector3 startPosition = LevelState.Instance.GridToPos(LevelState.Instance.Path[0]);
			// Each key is a dino config address and its value a count, so a key mapped to 3
			// creates three droppers.
			foreach(string configLoc in ((IDictionary)aDinoList).Keys) {
				int numSpawns = (int)aDinoList[configLoc];
				for(int i = 0; i < numSpawns; i++) {
					Entity dropper			= Panels.Game.Instance.CreateEntityFromConfigPath("entities/dinos/dino_dropper");
					// Each dropper starts at the first path point and is moved forward from path
					// index 1 by its own random distance.
					int pathIndex			= 1;
					dropper.As<Transform>().Pos		= DinoState.MoveAlongPath(ref pathIndex, startPosition,
															Utils.RandomFloat(distOverride, distCenter),
															false, true);
					DinoDropper dinoDropper	= dropper.As<DinoDropper>();
					dinoDropper.Setup(configLoc, Utils.RandomFloat(delayMin, delayMax), waveNum);
				}
			}
		}
		public void Setup(string asDinoConfigLoc, float afDelay, int aiWaveNum) {
			_DropDelay		= afDelay;
			_DropType		= asDinoConfigLoc;
			_WaveNum		= aiWaveNum;
			string dinoConfigCat = DinoWave.GetDinoCategoryFromConfigAddress(asDinoConfigLoc);
			DinoWave wave	= LevelState.Instance.Spawner.GetWave(_WaveNum);
			// Counted here, before the dino exists, so the wave treats it as remaining during the
			// drop delay.
			if(!wave.DinosRemaining.ContainsKey(dinoConfigCat))
				wave.DinosRemaining[dinoConfigCat]  = 1;
			else
				wave.DinosRemaining[dinoConfigCat] += 1;
		}

		void ActuallyDropDino() {
			string entityType		= "dinos/" + _DropType;
			Entity dino				= Panels.Game.Instance.CreateEntityFromType(entityType);
			Transform dinoTransform	= dino.As<Transform>();
			// The dino takes the dropper's position and rotation, then is reoriented to the grid
			// position under it.
			dinoTransform.Pos		= Parent.As<Transform>().Pos;
			dinoTransform.Rot		= Parent.As<Transform>().Rot;
			DinoState dinoState		= dino.As<DinoState>();
			dinoState.WaveNum		= _WaveNum;
			dinoState.Reorient(LevelState.Instance.PosToGridVector2(dinoTransform.Pos));
			dinoState.SetAnimState("fall_from_sky");
			// The dropper removes itself once its dino has been created.
			Panels.Game.Instance.DestroyEntity(Parent);
		}
		
		public DinoDropper(Entity e, string data) : base(e, data) { }
		public override void Update(float t, float dt) {
			if(_DropType != null) {
				_DropDelay -= dt;
				if(_DropDelay <= 0)
					ActuallyDropDino();
			}
		}
		public override void HandleMessage(Message msg) { }
	}
}
