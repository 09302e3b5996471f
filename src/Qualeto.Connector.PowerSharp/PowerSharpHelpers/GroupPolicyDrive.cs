/*
 * Reads two Explorer policy bitmasks from the current user's registry, turns each into drive root
 * strings such as "C:\", and stores their union in a shared static list. Each mask is decomposed
 * by a recursive subset-sum search over the powers of two from 2^0 to 2^26. The index of each
 * power found picks a letter counting up from A. DrivesToFilter stays empty until
 * PopulateDrivesToFilter runs, and if the policy key is absent the list keeps its previous
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Qualeto.Connector.PowerSharp.PowerSharpHelpers;

internal static class GroupPolicyDrive
{
    public static List<string> DrivesToFilter = new List<string>();

    public static void PopulateDrivesToFilter()
    {
        var numbers = new List<double>();
        for (var i = 0; i < 27; i++)
            numbers.Add(Math.Pow(2, i));

        using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer");
        if (key == null)
            return;

        var noViewOnDriveValue = key.GetValue("NoViewOnDrive");
        var noViewOnDrive = noViewOnDriveValue != null ? double.Parse(noViewOnDriveValue.ToString()) : 0d;
        var drivesToFilter = GetDriveList(numbers, noViewOnDrive);

        var noDrivesValue = key.GetValue("NoDrives");
        var noDrive = noDrivesValue != null ? double.Parse(noDrivesValue.ToString()) : 0d;
        // The second mask is merged only when it differs from the first, and letters already
        // present are skipped, so the list has no duplicates.
        if (noDrive.CompareTo(noViewOnDrive) != 0)
        {
            foreach (var drive in GetDriveList(numbers, noDrive).Where(drive => !drivesToFilter.Contains(drive)))
                drivesToFilter.Add(drive);
        }

        DrivesToFilter = drivesToFilter;
    }

    private static List<string> GetDriveList(List<double> numbers, double target)
    {
        // A mask that no subset reaches yields an empty list. For a mask of 5, the search returns
        // [1, 4], which are indices 0 and 2 and give A:\ and C:\.
        var resultList = ParseSum(numbers, target, new List<double>()) ?? new List<double>();
        var drivesToFilter = new List<string>();
        foreach (var i in resultList)
        {
            var indexById = numbers.IndexOf(i);
            var driveLetter = (char) (65 + indexById);
            drivesToFilter.Add($@"{driveLetter}:\");
        }

        return drivesToFilter;
    }

    /// <summary>
    /// Depth-first search: each step extends partial with one number from later in the list, prunes
    /// once the sum passes target, and returns the first partial whose sum equals target, or null.
    /// </summary>
    private static List<double> ParseSum(IReadOnlyList<double> numbers, double target, List<double> partial)
    {
        var s = partial.Sum();
        if (s.CompareTo(target) == 0) return partial;
        if (s > target) return null;

        for (var i = 0; i < numbers.Count; i++)
        {
            var remaining = new List<double>();
            var n = numbers[i];
            for (var j = i + 1; j < numbers.Count; j++) remaining.Add(numbers[j]);

            var nextPartial = new List<double>(partial) {n};
            var result = ParseSum(remaining, target, nextPartial);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
