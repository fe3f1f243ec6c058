/*
 * Speed and animation-speed multipliers (default 1) with an effect type label.
 */
namespace BelneFen.GameComponents
{
    public class EffectMods
    {
        public float SpeedAdjust = 1.0f;
        public float AnimSpeedAdjust = 1.0f;
        public string EffectType = "(unknown)";
    }
}
