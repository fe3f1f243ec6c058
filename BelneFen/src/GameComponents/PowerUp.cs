/*
 * Defines a component for a collectible power-up whose behaviour comes from a shared config
 * section keyed by its type. The constructor parses the type from creation data and caches that
 * type's config. Activate applies the config to an avatar by changing its weapon, spawning
 * entities or both, and then hands the type to the avatar. HandleMessage collects the power-up for
 * the level's avatar once its entity reports "OnTowerPlaced". The static Load methods walk the
 * same config to list the assets a type needs, so they can be loaded ahead of time.
 */
using System;
using System.Collections.Generic;
using BelneFen.Panels;
using AresInterop;
using AresInterop.NativeComponents;

namespace BelneFen.GameComponents
{

    public class PowerUp : AresScriptComponent
    {
        public Powers PowerUpType { get { return _PowerUpType; } }
        /// <summary>
        /// Parsed from the "type" entry of the creation data without regard to case; it keeps its
        /// default value when the data has no "type".
        /// </summary>
        private Powers _PowerUpType;
        /// <summary>
        /// Cached in the constructor from GetPowerUpConfig; a null here makes Activate assert.
        /// </summary>
        private LitJson.JsonData _PowerUpConfig;

        public PowerUp(Entity e, string data) : base(e, data)
        {
            String type = null;
            if(_CreationData.SafeGet("type", ref type))
            {
                Logger.Assert(Enum.TryParse(type, true, out _PowerUpType), "Could not parse power up of type: " + type);
            }
            // Runs even when no type was parsed, so the config is looked up for the default Powers
            // value.
            _PowerUpConfig = GetPowerUpConfig(PowerUpType);
        }

        /// <summary>
        /// The key is the enum name in lower case, so POWER_FireBall is looked up as
        /// "power_fireball" under entities/powerups. Activate and Load both treat a null result as
        /// an undefined power-up.
        /// </summary>
        public static LitJson.JsonData GetPowerUpConfig(Powers aType)
        {
            LitJson.JsonData powerUpConfig = null;
            Config.Instance["entities"]["powerups"].SafeGet(aType.ToString().ToLower(), ref powerUpConfig);
            return powerUpConfig;
        }

        public override void Update(float t, float dt)
        {

        }

        /// <summary>
        /// Must be called after the constructor has cached the config. The settings are pushed onto
        /// the avatar, the type-specific effect runs, and only then do the voice-over and the
        /// avatar's own GrabPowerUp follow.
        /// </summary>
        public void Activate(Avatar aAvatar)
        {
            Logger.Assert(_PowerUpConfig != null, "Trying to activate a power-up that hasn't been defined yet! " + PowerUpType);

            if (_PowerUpConfig.Contains("avatar_settings"))
            {
                aAvatar.PowerUpConfig = _PowerUpConfig["avatar_settings"];
            }
            else
            {
                aAvatar.PowerUpConfig = null;
            }

            Logger.Trace("Activating power up " + PowerUpType);
            AvatarWeapon vWeaponComp = aAvatar.Weapon;
            switch (PowerUpType)
            {
                case Powers.POWER_SpikeBall:
                case Powers.POWER_FireBall:
                case Powers.POWER_SparkBall:
                case Powers.POWER_IceBall:
                    {
                        vWeaponComp.EquippedWeapon = PowerUpType;
                        break;
                    }
                // The avatar emerges first, and any dino its weapon was focused on is dropped.
                case Powers.POWER_Whirlwind:
                    {
                        aAvatar.Emerge();
                        vWeaponComp.EquippedWeapon = PowerUpType;
                        vWeaponComp.FocusedDino = null;
                        break;
                    }
                // The configured projectile is spawned at the avatar's position with no target,
                // and its hit handling is triggered at once, so it goes off where the avatar
                // stands. Nothing is spawned if "projectile" is absent.
                case Powers.POWER_BoomBox:
                    {
                        string projType = null;
                        if(_PowerUpConfig.SafeGet("projectile", ref projType))
                        {
                            Entity boomBox = BelneFen.Panels.Game.Instance.CreateEntityFromType(projType);
                            Transform boomBoxTransform = boomBox.As<Transform>();
                            Projectile projectile = boomBox.As<Projectile>();
                            boomBoxTransform.Pos = aAvatar.Parent.As<Transform>().Pos;
                            projectile.Target = null;
                            projectile.OnHitTarget();
                        }
                        break;
                    }
                // The Swarm weapon is equipped even if no robot type is configured.
                case Powers.POWER_Swarm:
                    {
                        vWeaponComp.EquippedWeapon = Powers.POWER_Swarm;

                        String robotType = null;
                        if (_PowerUpConfig.SafeGet("robo_gopher", ref robotType))
                        {
                            // Stays 1 when the config has no "number_of_robots".
                            int count = 1;
                            _PowerUpConfig.SafeGet("number_of_robots", ref count);
                            for (int i = 0; i < count; ++i)
                            {
                                Entity robotEnt = BelneFen.Panels.Game.Instance.CreateEntityFromType(robotType);
                                Transform robotTrans = robotEnt.As<Transform>();
                                Avatar robotAvatar = robotEnt.As<Avatar>();
                                robotTrans.Pos = aAvatar.Parent.As<Transform>().Pos;
                                // The displacement check can give the robot orders. When it does,
                                // the robot is moved straight to the grid cell those orders target
                                // before its cell is inspected.
                                robotAvatar.CheckForDisplacement();
                                if (robotAvatar.CurrentOrders != null)
                                {
                                    robotTrans.Pos = LevelState.Instance.GridToPos(robotAvatar.CurrentOrders.TargetLoc);
                                }
                                // The robot clears whatever sits in its final cell: a breakable
                                // rock is broken, and a resource is harvested and then removed
                                // from both the grid and the game.
                                GridObject object_at = LevelState.Instance.GetObjectAt(robotAvatar.GridPos);
                                if (object_at is BreakableRock)
                                {
                                    (object_at as BreakableRock).Break();
                                }
                                if (object_at is Resource)
                                {
                                    (object_at as Resource).StartHarvest();

                                    //Get rid of the resource since it's no longer useful as it's off screen.
                                    LevelState.Instance.RemoveFromGrid(object_at);
                                    BelneFen.Panels.Game.Instance.DestroyEntity(object_at.Parent);
                                
                                }
                                robotAvatar.PlayForcedAnim("grab_power_up");
                                robotAvatar.StartSentry();
                            }
                        }
                        break;
                    }
                default: break;
            }
            // The cue name is built from the type, so POWER_IceBall plays
            // "avatar_power_iceballVO".
            GopherVO.Instance.PlayAvatarVO("avatar_" + PowerUpType.ToString().ToLower() + "VO");
            aAvatar.GrabPowerUp(PowerUpType);
        }

        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// TowerBase.ForceDropFinish sends "OnTowerPlaced" to its entity. When a power-up is
        /// dropped like a tower, landing therefore hands it to the level's avatar.
        /// </summary>
        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "OnTowerPlaced":
                    LevelState.Instance.Avatar.CollectPowerUp(this);
                    break;
            }
        }

        /// <summary>
        /// Gathers, in order, the files listed under "load", the components of the "projectile" and
        /// "robo_gopher" entity types, the avatar settings for each material swap, the components
        /// of each attached item and the sound package. An undefined type logs a warning and yields
        /// an empty array.
        /// </summary>
        public static string[] Load(Powers aPowerUpType)
        {
            List<string> vLoadFiles = new List<string>();
            LitJson.JsonData powerUpConfig = GetPowerUpConfig(aPowerUpType);
            if (powerUpConfig != null)
            {
                LitJson.JsonData vLoadAdditionals = null;
                if (powerUpConfig.SafeGet("load", ref vLoadAdditionals))
                {
                    for (int i = 0; i < vLoadAdditionals.Count; ++i)
                    {
                        vLoadFiles.Add((string)vLoadAdditionals[i]);
                    }
                }

                String vProjectileType = null;
                if (powerUpConfig.SafeGet("projectile", ref vProjectileType))
                {
                    vLoadFiles.AddRange(EntityManager.LoadComponentsFromType(vProjectileType));
                }

                String roboGopher = null;
                if (powerUpConfig.SafeGet("robo_gopher", ref roboGopher))
                {
                    vLoadFiles.AddRange(EntityManager.LoadComponentsFromType(roboGopher));
                }               
                
                LitJson.JsonData vMaterialSwaps = null;
                if (powerUpConfig.SafeGet("material_swaps", ref vMaterialSwaps))
                {
                    for (int i = 0; i < vMaterialSwaps.Count; i++)
                    {
                        Avatar.LoadAvatarSettings(ref vLoadFiles, vMaterialSwaps[i]);
                    }
                }

                LitJson.JsonData vAttachedItems = null;
                if (powerUpConfig.SafeGet("attached_items", ref vAttachedItems))
                {
                    foreach (LitJson.JsonData attachedObject in vAttachedItems)
                    {
                        // Each attached item is an array whose first element is the entity type to
                        // load.
                        String type = (String)attachedObject[0];
                        vLoadFiles.AddRange(EntityManager.LoadComponentsFromType(type));

                    }
                }

                String soundPackage = null;
                if (powerUpConfig.SafeGet("sound_package", ref soundPackage))
                {
                    vLoadFiles.Add(soundPackage);
                }
            }
            else
            {
                Logger.Warn("Could not load power-up info for " + aPowerUpType);
            }

            return vLoadFiles.ToArray();
        }

        /// <summary>
        /// The creation data is parsed as JSON. If it has no "type", or the type parses to
        /// Powers.None, an empty array is returned.
        /// </summary>
        private static string[] Load(string asType, string asData)
        {
            LitJson.JsonData creationConfig = LitJson.JsonMapper.ToObject(asData);
            String type = null;
            if (creationConfig.SafeGet("type", ref type))
            {
                Powers vType = Powers.None;
                Enum.TryParse(type, true, out vType);
            
                if (vType != Powers.None)
                {
                    return Load(vType);
                }
            }
            return new List<string>().ToArray();
        }
    }
}
