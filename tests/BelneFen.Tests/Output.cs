using Xunit;

namespace BelneFen.Tests
{
    /// <summary>Checks on what a run of the host printed.</summary>
    static class Output
    {
        /// <summary>Each part is in the output, after the one before it.</summary>
        public static void AssertInOrder(string asOutput, params string[] aParts)
        {
            int at = 0;
            foreach (string part in aParts)
            {
                int found = asOutput.IndexOf(part, at, System.StringComparison.Ordinal);
                Assert.True(found >= 0, "Missing, or out of order: " + part + "\n" + asOutput);
                at = found + part.Length;
            }
        }
    }
}
