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

        var value = key.GetValue("NoViewOnDrive");
        var noViewOnDrive = value != null ? double.Parse(value.ToString()) : 0d;
        var drivesToFilter = GetDriveList(numbers, noViewOnDrive);

        var value2 = key.GetValue("NoDrives");
        var noDrive = value2 != null ? double.Parse(value2.ToString()) : 0d;
        if (noDrive.CompareTo(noViewOnDrive) != 0)
        {
            foreach (var drive in GetDriveList(numbers, noDrive).Where(drive => !drivesToFilter.Contains(drive)))
                drivesToFilter.Add(drive);
        }

        DrivesToFilter = drivesToFilter;
    }

    private static List<string> GetDriveList(List<double> numbers, double target)
    {
        var resultList = ParseSum(numbers, target, new List<double>()) ?? new List<double>();
        var drivesToFilter = new List<string>();
        foreach (var i in resultList)
        {
            var indexById = numbers.IndexOf(i);
            var dl = (char) (65 + indexById);
            drivesToFilter.Add($@"{dl}:\");
        }

        return drivesToFilter;
    }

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

            var partial_rec = new List<double>(partial) {n};
            var result = ParseSum(remaining, target, partial_rec);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
