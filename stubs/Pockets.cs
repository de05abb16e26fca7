/*
 * Replacement for Pockets, the maker's mod of what players carry, which cannot be had here: which
 * player's pockets hold which valuables, in the order they were pocketed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pockets.Api
{
    public static class PocketsApi
    {
        private static readonly Dictionary<PlayerAvatar, List<ValuableObject>> Pockets = new Dictionary<PlayerAvatar, List<ValuableObject>>();

        /// <summary>What a player does in the game: puts the valuable in a pocket.</summary>
        public static void Pocket(PlayerAvatar player, ValuableObject valuable)
        {
            if (!Pockets.TryGetValue(player, out List<ValuableObject> pocketed))
            {
                Pockets[player] = pocketed = new List<ValuableObject>();
            }
            pocketed.Add(valuable);
        }

        public static bool IsPocketed(ValuableObject valuable) => Pockets.Values.Any(pocketed => pocketed.Contains(valuable));

        public static IReadOnlyList<ValuableObject> Carried(PlayerAvatar player) =>
            Pockets.TryGetValue(player, out List<ValuableObject> pocketed) ? pocketed : (IReadOnlyList<ValuableObject>)Array.Empty<ValuableObject>();
    }
}
