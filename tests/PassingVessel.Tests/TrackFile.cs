/*
 * Builds a text track file: a header with kind, start, timestep and two item lines, then "data:".
 * Below that come two lines per record, giving the record index, the item number (1 for X, 2 for
 * Y), the time offset i·step and the value. Invariant culture and "R" make the numbers read back
 * exactly. The number of records follows x, so y must be at least as long.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PassingVessel.Tests
{
    /// <summary>Writes a two-item (x, y) vessel track in the dfs0 text form that the README shows.</summary>
    public static class TrackFile
    {
        public static void Write(string path, DateTime start, double step, double[] x, double[] y)
        {
            var text = new StringBuilder();
            text.AppendLine("kind: dfs0");
            text.AppendLine("start: " + start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            text.AppendLine("timestep: " + step.ToString(CultureInfo.InvariantCulture));
            text.AppendLine("item: X | eumIGeographicalCoordinate | eumUmeter | Double | Instantaneous");
            text.AppendLine("item: Y | eumIGeographicalCoordinate | eumUmeter | Double | Instantaneous");
            text.AppendLine("data:");
            for (int i = 0; i < x.Length; i++)
            {
                // Time offsets are in the units of step from start, so record i lies at i·step.
                string time = (i * step).ToString(CultureInfo.InvariantCulture);
                text.AppendLine(i + " 1 " + time + " " + x[i].ToString("R", CultureInfo.InvariantCulture));
                text.AppendLine(i + " 2 " + time + " " + y[i].ToString("R", CultureInfo.InvariantCulture));
            }
            File.WriteAllText(path, text.ToString());
        }
    }
}
