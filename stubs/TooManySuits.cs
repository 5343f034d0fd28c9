// Stand-in for TooManySuits, which pages the suit rack: the current page shows its slice of all
// suits.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TooManySuits
{
    public class PaginationController : MonoBehaviour
    {
        private UnlockableSuit[] _allSuits = new UnlockableSuit[0];

        public int SuitsPerPage { get; set; } = 13;
        public int CurrentPage { get; set; }
        public int PageCount => (_allSuits.Length + SuitsPerPage - 1) / SuitsPerPage;

        /// <summary>The suits on the rack now.</summary>
        public UnlockableSuit[] Shown { get; private set; } = new UnlockableSuit[0];

        public void SetSuits(UnlockableSuit[] suits) => _allSuits = suits;

        // Not inlined, so a patch reaches every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisplayCurrentPage()
        {
            Shown = _allSuits.Skip(CurrentPage * SuitsPerPage).Take(SuitsPerPage).ToArray();
        }
    }
}
