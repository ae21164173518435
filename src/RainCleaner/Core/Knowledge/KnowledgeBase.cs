/*
 * Keeps a lookup of explanation entries by id, built once from a list and then only read. The
 * constructor groups the list by exact, case-sensitive id and keeps the last entry of each group,
 * so a later entry replaces an earlier one with the same id. Has then answers with a dictionary
 * lookup. Default builds one shared library of ten entries for cleaning targets: temp files, setup
 * logs, update and browser caches, crash dumps, old components, hibernation and the Recycle Bin.
 * It is created once for the type and reused on every access.
 */
namespace RainCleaner.Core.Knowledge;

/// <summary>
/// The library of explained items. Every finding a scanner makes names one of these entries, so
/// nothing is ever shown without an explanation behind it.
/// </summary>
public sealed class KnowledgeBase
{
    /// <summary>
    /// Only the constructor fills this, keyed with ordinal comparison, so "temp.user" and
    /// "Temp.User" are different ids, and Has("Temp.User") is false for the default library.
    /// Example: entries with ids "a" (title X), "b", then "a" (title Y) give two keys, and "a" maps
    /// to the Y entry. GroupBy keeps list order within each group and Last takes the final one, so
    /// the repeat throws no exception, unlike a plain ToDictionary over the list.
    /// </summary>
    private readonly Dictionary<string, KnowledgeEntry> _entries;

    /// <summary>Builds a library from the given entries; a repeated id keeps the last one.</summary>
    public KnowledgeBase(IEnumerable<KnowledgeEntry> entries) =>
        _entries = entries.GroupBy(e => e.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

    /// <summary>Whether the library explains <paramref name="id"/>.</summary>
    public bool Has(string id) => _entries.ContainsKey(id);

    /// <summary>The entries for everything the built-in scanners report.</summary>
    public static KnowledgeBase Default { get; } = new(
    [
        new KnowledgeEntry
        {
            // Entries run by rising risk: Safe first, then Mild, then Considered. Each carries
            // four texts: What the item is, Why it builds up, the Cost of removing it and a
            // Caution. The ids here are all distinct, so the last-wins rule drops none of them,
            // and a scanner's id must match one of them letter for letter to be found.
            Id = "temp.user", Title = "Your temporary files", Risk = RiskLevel.Safe,
            What = "Files programs left in your own temp folder.",
            Why = "Programs write scratch files there while they work and often never remove them.",
            Cost = "Nothing a program still needs: anything touched in the last day is left alone.",
            Caution = "A program that is open right now may still be using a recent file, which is why those are kept.",
        },
        new KnowledgeEntry
        {
            Id = "temp.system", Title = "Windows' temporary files", Risk = RiskLevel.Safe,
            What = "Files in the machine-wide temp folder under Windows.",
            Why = "Installers and system services leave scratch files there.",
            Cost = "Nothing in use: anything touched in the last day is left alone.",
            Caution = "Needs administrator rights.",
        },
        new KnowledgeEntry
        {
            Id = "setup.logs", Title = "Old setup and servicing logs", Risk = RiskLevel.Safe,
            What = "The detailed logs Windows writes for every component change and feature install.",
            Why = "Windows keeps them forever, and most are never read again.",
            Cost = "The history of old installs. The latest week of logs is kept.",
            Caution = "These are the first thing asked for when something goes wrong after an update, so recent ones stay.",
        },
        new KnowledgeEntry
        {
            Id = "delivery.optimization", Title = "Delivery Optimization cache", Risk = RiskLevel.Safe,
            What = "The peer-to-peer cache Windows uses to share update downloads.",
            Why = "It exists only to speed up downloads for this and nearby PCs.",
            Cost = "Nothing an update depends on; it is never what keeps an update alive.",
            Caution = "Other PCs on the network may download a little more from the internet.",
        },
        new KnowledgeEntry
        {
            Id = "windows.update.cache", Title = "Windows Update downloads", Risk = RiskLevel.Mild,
            What = "The files Windows Update downloaded to install updates.",
            Why = "Windows keeps them after installing, and on a small boot drive they are often among the biggest items.",
            Cost = "Windows Update may download the same files again if it still expects them.",
            Caution = "Never while an update waits for a restart.",
        },
        new KnowledgeEntry
        {
            Id = "browser.cache", Title = "Browser caches", Risk = RiskLevel.Mild,
            What = "Copies of web pages and images the browsers keep to load sites faster.",
            Why = "Browsers fill their cache as you browse, in every profile.",
            Cost = "Sites load a little slower at first. History, passwords and logins stay.",
            Caution = "Close the browser first: an open browser keeps rewriting its cache.",
        },
        new KnowledgeEntry
        {
            Id = "crash.dumps", Title = "Crash dumps and error reports", Risk = RiskLevel.Mild,
            What = "Minidumps, the full memory dump and archived error reports.",
            Why = "Windows writes them when a program or the system crashes.",
            Cost = "The evidence needed to diagnose the crash that produced them.",
            Caution = "Keep recent dumps while the fault they record is still being investigated.",
        },
        new KnowledgeEntry
        {
            Id = "component.store", Title = "Superseded Windows components", Risk = RiskLevel.Mild,
            What = "Old versions of Windows components kept in the component store (WinSxS).",
            Why = "Windows keeps them so an update can be uninstalled.",
            Cost = "Updates installed so far can no longer be uninstalled.",
            Caution = "Done only through Windows' own tool, never by deleting folders under WinSxS.",
        },
        new KnowledgeEntry
        {
            Id = "hibernation.file", Title = "Hibernation file", Risk = RiskLevel.Considered,
            What = "hiberfil.sys, the image of memory Windows writes when it hibernates.",
            Why = "Hibernation and fast startup need it; it is sized from installed memory.",
            Cost = "Turning hibernation off removes Hibernate from the power menu and disables fast startup.",
            Caution = "A plain delete is refused; it is freed only by turning hibernation off.",
        },
        new KnowledgeEntry
        {
            Id = "recycle.bin", Title = "Recycle Bin", Risk = RiskLevel.Considered,
            What = "Files you deleted, kept in case you want them back.",
            Why = "Windows keeps them until the bin is emptied.",
            Cost = "Those files can no longer be restored.",
            Caution = "You put them there yourself and may still want some back: look before emptying.",
        },
    ]);
}
