/*
 * Holds fire-rate and damage adjustment values as two public fields.
 */
using AresInterop;
using AresInterop.NativeComponents;

namespace BelneFen.GameComponents
{
    public class TowerEffect
    {
        public float FireRateAdjust;
        public float DamageAdjust;

        public TowerEffect()
        {
        }
    }
}
