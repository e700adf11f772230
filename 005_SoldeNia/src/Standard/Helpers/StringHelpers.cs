using System;
using System.Linq;

namespace SoldeNia.Standard.Helpers
{
    public static class StringHelpers
    {
        private const string Characters = "abcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Lower-case letters and digits picked at random, for paths and stream keys that must
        /// not be guessed.
        /// </summary>
        public static string RandomString(int length = 16) =>
            new(Enumerable.Range(0, length).Select(_ => Characters[Random.Shared.Next(Characters.Length)]).ToArray());
    }
}
