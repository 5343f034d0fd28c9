using System.Collections.Generic;
using System.Linq;
using TooManySuits;
using UnityEngine;
using Xunit;

namespace PritaRio.Tests;

public class RackTests
{
    private static readonly string[] Pack = Plugin.Suits.Select(s => s.Suit).ToArray();
    private static readonly string[] Plain = Enumerable.Range(1, 12).Select(i => "Plain suit " + i).ToArray();

    // Twelve plain suits, then the pack with another mod's suit in its middle, and last a suit whose
    // synced ID lies outside the unlockables. The rack gets them out of order.
    private static List<string[]> Pages(int pageSize)
    {
        List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
        var suits = new List<UnlockableSuit>();
        void Add(string name, int id)
        {
            var suit = new GameObject(name).AddComponent<UnlockableSuit>();
            suit.syncedSuitID.Value = id;
            suits.Add(suit);
            if (id == unlockables.Count) unlockables.Add(new UnlockableItem { unlockableName = name });
        }
        foreach (string name in Plain.Concat(Pack.Take(14)).Append("Purple suit").Concat(Pack.Skip(14)))
            Add(name, unlockables.Count);
        Add("Lost suit", 999);

        var rack = new GameObject("Rack").AddComponent<PaginationController>();
        rack.SetSuits(Enumerable.Reverse(suits).ToArray());
        rack.SuitsPerPage = pageSize;
        var pages = new List<string[]>();
        for (rack.CurrentPage = 0; rack.CurrentPage < rack.PageCount; rack.CurrentPage++)
        {
            rack.DisplayCurrentPage();
            pages.Add(rack.Shown.Select(s => s.name).ToArray());
        }
        return pages;
    }

    [Fact]
    public void APackThatFitsStandsWholeOnOnePageAndTheOtherSuitsKeepTheirOrder()
    {
        using var world = new World();
        // By ID the pack would start at 12 and cross into the second page; it moves back to 2.
        List<string[]> pages = Pages(30);
        Assert.Equal(Plain.Take(2).Concat(Pack), pages[0]);
        Assert.Equal(Plain.Skip(2).Append("Purple suit").Append("Lost suit"), pages[1]);
    }

    [Fact]
    public void APackLargerThanAPageStartsOnThePageBoundaryNearestItsFirstSuit()
    {
        using var world = new World();
        string[] rack = Pages(10).SelectMany(p => p).ToArray();
        Assert.Equal(Plain.Take(10).Concat(Pack).Concat(Plain.Skip(10)).Append("Purple suit").Append("Lost suit"), rack);
    }
}
