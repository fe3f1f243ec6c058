using System;

namespace AresInterop
{
    public static class AresMath
    {
        // Given a float, round it to the nearest number.
        public static int RoundToInt(float aNum)
        {
            // Halves round up: 2.5 gives 3 and -2.5 gives -2.
            return (int)Math.Floor(aNum + 0.5f);
        }
    }
}
