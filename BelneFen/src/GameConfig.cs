/*
 * Builds one shared GameConfig holding game-wide tuning values: flags, coin and hand sizes, drop
 * timing and distances. InitGameData creates the singleton with the field initializers as
 * defaults, then passes each field by reference to SafeGet with its key from the "gameconfig"
 * section of Config.Instance. Only the first call does anything, so Config.Instance has to be
 * loaded before that call, and later calls never reread the section.
 */
using AresInterop;
using LitJson;

namespace BelneFen
{
    public class GameConfig
    {
        /// <summary>
        /// A constant, so the configuration cannot override it, unlike every instance field below.
        /// </summary>
        public const float GRIDSIZE = 1.0f;
        /// <summary>
        /// Stays null until InitGameData runs, and code that reads GameConfig.Instance.X before
        /// then dereferences null.
        /// </summary>
        public static GameConfig Instance;
        public bool DRAW_GRID = true;
        public bool FRAMERATE_KILLER_ENABLED = false;
        public bool CHEATS_ENABLED = false;
        public bool NO_NET_MODE = false;
        public bool DEMO_MODE = false;
        public bool CHALLENGES_ENABLED = false;
        public bool DINO_SOUND_ENABLED = false;
        public bool AVATAR_VO_ENABLED = true;
        public bool NEW_DINO_INTROS_ENABLED = true;
        public float COIN_COLLECT_PLANE_HEIGHT = 1.0f;
        public float CLOSE_CALL_DISTANCE = 6.0f;
        public string DINO_COIN_CHAR = "O";
        public string PREMIUM_COIN_CHAR = "o";
        public int MIN_HAND = 3;
        public int MAX_HAND = 12;
        public int STARTING_HAND_SIZE = 10;
        public int COIN_VALUE = 1;
        public int MEGACOIN_VALUE = 10;
        public float DROP_TIME = 1.0f;
        public float DROP_HEIGHT = 10.0f;
        public bool USE_RESOURCE_PICKING = true;
        public bool HARVEST_WITH_AVATAR = false;
        public float WIN_LOSE_DELAY = 0.0f;
        public bool DINO_HEALTH_BARS_DISABLED = false;

        public static void InitGameData()
        {
            // The guard makes initialization happen once; a second call keeps the values read the
            // first time.
            if (Instance != null)
                return;

            // Instance is assigned before the section is looked up, so even with no "gameconfig"
            // section callers get an object carrying the defaults written above.
            Instance = new GameConfig();
            JsonData data = Config.Instance["gameconfig"];

            if (data == null)
                return;

            data.SafeGet("draw_grid", ref Instance.DRAW_GRID);
            data.SafeGet("framerate_killer_enabled", ref Instance.FRAMERATE_KILLER_ENABLED);
            data.SafeGet("cheats_enabled", ref Instance.CHEATS_ENABLED);
            data.SafeGet("no_net_mode", ref Instance.NO_NET_MODE);
            data.SafeGet("demo_mode", ref Instance.DEMO_MODE);
            data.SafeGet("challenges_enabled", ref Instance.CHALLENGES_ENABLED);
            data.SafeGet("dino_sound_enabled", ref Instance.DINO_SOUND_ENABLED);
            data.SafeGet("avatar_vo_enabled", ref Instance.AVATAR_VO_ENABLED);
            data.SafeGet("new_dino_intros_enabled", ref Instance.NEW_DINO_INTROS_ENABLED);
            data.SafeGet("coin_collect_plane_height", ref Instance.COIN_COLLECT_PLANE_HEIGHT);
            // Several keys differ from their field names: health_bars_disabled fills
            // DINO_HEALTH_BARS_DISABLED, need_avatar_to_harvest fills HARVEST_WITH_AVATAR, and
            // tower_drop_time and tower_drop_height fill DROP_TIME and DROP_HEIGHT.
            data.SafeGet("health_bars_disabled", ref Instance.DINO_HEALTH_BARS_DISABLED);
            data.SafeGet("close_call_distance", ref Instance.CLOSE_CALL_DISTANCE);
            data.SafeGet("dino_coin_char", ref Instance.DINO_COIN_CHAR);
            data.SafeGet("premium_coin_char", ref Instance.PREMIUM_COIN_CHAR);
            data.SafeGet("min_hand", ref Instance.MIN_HAND);
            data.SafeGet("max_hand", ref Instance.MAX_HAND);
            data.SafeGet("starting_hand_size", ref Instance.STARTING_HAND_SIZE);
            data.SafeGet("coin_value", ref Instance.COIN_VALUE);
            data.SafeGet("megacoin_value", ref Instance.MEGACOIN_VALUE);
            data.SafeGet("need_avatar_to_harvest", ref Instance.HARVEST_WITH_AVATAR);
            data.SafeGet("use_resource_picking", ref Instance.USE_RESOURCE_PICKING);
            data.SafeGet("tower_drop_time", ref Instance.DROP_TIME);
            data.SafeGet("tower_drop_height", ref Instance.DROP_HEIGHT);
            data.SafeGet("win_lose_delay", ref Instance.WIN_LOSE_DELAY);
        }
    }
}
