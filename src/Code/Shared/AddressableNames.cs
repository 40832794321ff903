/*
 * Maps each AddressableName enum member to its Addressables address. The map is built once in the
 * static constructor by turning the member name's double underscores into slashes. Also picks the
 * world asset for a game type.
 */
using System;
using System.Collections.Generic;

namespace Code.Shared
{
    public static class AddressableNames
    {
        private static readonly Dictionary<AddressableName, string> _paths;

        static AddressableNames()
        {
            var names = (AddressableName[])Enum.GetValues(typeof(AddressableName));
            _paths = new Dictionary<AddressableName, string>(names.Length);
            foreach (var n in names)
            {
                // For example, Koth__World becomes "Koth/World".
                _paths[n] = n.ToString().Replace("__", "/");
            }
        }

        public static string ToPath(this AddressableName name) => _paths[name];
        
        /// <summary>
        /// Throws for any GameType other than the three listed.
        /// </summary>
        public static AddressableName WorldOf(GameType game)
        {
            return game switch
            {
                GameType.Koth => AddressableName.Koth__World,
                GameType.Halls => AddressableName.Halls__World,
                GameType.Climber => AddressableName.Climber__World,
                _ => throw new ArgumentOutOfRangeException(nameof(game))
            };
        }
    }
}
