namespace BelneFen.Tests
{
    /// <summary>Command lists for the host that several tests type: a player's way into and through level 1.</summary>
    static class Commands
    {
        /// <summary>A new player: the intro skipped, the new raptor met, the tutorial's introduction read, Ready pressed.</summary>
        public const string NewPlayerReady = "wait 1;press start;press play_game;key KC_SPACE;wait 3;press dino_intro_continue;wait 3;press introduction_continue;wait 2;press ready";

        /// <summary>The avatar dug in beside the path's first turn, where every raptor walks in range; then all seven fall.</summary>
        public const string DefendFromTheTurn = "click 30 30;wait 40";

        /// <summary>A click on every tile of level 1's path: one of them opens the chest where the last raptor fell.</summary>
        public const string ClickAlongThePath = "click 20 0;click 20 10;click 20 20;click 20 30;click 20 40;click 30 40;click 40 40;"
            + "click 50 40;click 60 40;click 70 40;click 80 40;click 90 40;click 90 50;click 90 60;click 90 70";

        /// <summary>The mouse drawn along the whole path, over the coins that landed on it.</summary>
        public const string SweepThePath = "click 20 0;click 20 40;click 90 40;click 90 70";

        /// <summary>Level 1 won from the turn: all seven raptors fall, the chest is opened and its coins swept up.</summary>
        public const string WinLevelOne = DefendFromTheTurn + ";" + ClickAlongThePath + ";wait 1.5;" + SweepThePath;

        /// <summary>A player past level 1: Play goes to level select, level 1 opens on its loadout.</summary>
        public const string ReachLoadout = "wait 1;press start;press play_game;wait 2;press levelbutton-world_1-0;wait 3;";

        /// <summary>From the title through level select into world 1's level (0 = level 1), on its loadout.</summary>
        public static string FromLevelSelect(int aiLevel)
        {
            return "wait 1;press start;press levelselect;wait 1;press levelbutton-world_1-" + aiLevel + ";wait 4;";
        }
    }
}
