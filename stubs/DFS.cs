// Stand-in for the maker's DFS file libraries (dfs0, dfs2 and dfsu; not used here). It writes and
// reads a plain text form of this project's own, not the maker's binary format:
//   kind: dfs0 | dfs2 | dfsu2D
//   title:, application:, datatype:, projection:, start: yyyy-MM-dd HH:mm:ss, timestep: <seconds>
//   axis: nx x0 dx ny y0 dy and deletevalue: (dfs2); nodes: N then "x y z code" lines and
//   elements: M then node-number lines (dfsu)
//   item: name | eumItem | eumUnit | simple type | value type   (one line per item)
//   data:
//   <time step> <item number> <time in seconds> <values...>    (one line per item and time step)
// Item numbers are 1-based and time steps 0-based; only the members that src/ calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DHI.Generic.MikeZero.EUM;

namespace DHI.Generic.MikeZero.DFS
{
    public enum StatType { LargeStat }

    public enum DataValueType { Instantaneous }

    public enum DfsSimpleType { Float, Double }

    public interface IDfsProjection
    {
        string WKTString { get; }
    }

    public interface IDfsTemporalAxis
    {
        int NumberOfTimeSteps { get; }
        double TimeStepInSeconds();
    }

    public interface IDfsEqCalendarAxis : IDfsTemporalAxis
    {
        DateTime StartDateTime { get; }
    }

    public interface IDfsSpatialAxis
    {
        string Text { get; }
    }

    public interface IDfsFileInfo
    {
        IDfsTemporalAxis TimeAxis { get; }
    }

    public interface IDfsItemData
    {
    }

    public interface IDfsItemData<T> : IDfsItemData
    {
        T[] Data { get; }
    }

    public interface IDfsFile
    {
        IDfsFileInfo FileInfo { get; }
        IDfsItemData ReadItemTimeStep(int itemNumber, int timestepIndex);
        void WriteItemTimeStep(int itemNumber, int timestepIndex, double time, float[] data);
        void Flush();
        void Close();
    }

    internal class DfsProjection : IDfsProjection
    {
        public string WKTString { get; set; }
    }

    internal class DfsEqCalendarAxis : IDfsEqCalendarAxis, IDfsFileInfo
    {
        public DateTime StartDateTime { get; set; }
        public double TimeStep { get; set; }
        public int NumberOfTimeSteps { get; set; }
        public IDfsTemporalAxis TimeAxis { get { return this; } }

        public double TimeStepInSeconds()
        {
            return TimeStep;
        }
    }

    internal class DfsAxis : IDfsSpatialAxis
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// Values are always kept as doubles, so every item read back is IDfsItemData&lt;double&gt;,
    /// even one built as Float. The DFS library gives IDfsItemData&lt;float&gt; for Float items.
    /// </summary>
    internal class DfsItemData : IDfsItemData<double>
    {
        public double[] Data { get; set; }
    }

    public class DfsFactory
    {
        public IDfsProjection CreateProjectionUndefined()
        {
            return new DfsProjection { WKTString = "NON-UTM" };
        }

        public IDfsProjection CreateProjection(string wktProjectionString)
        {
            return new DfsProjection { WKTString = wktProjectionString.Trim() };
        }

        /// <summary>
        /// Any time unit but seconds throws here, whereas the library's calendar axis also accepts
        /// other time units such as minutes or hours.
        /// </summary>
        public IDfsEqCalendarAxis CreateTemporalEqCalendarAxis(eumUnit timeUnit, DateTime startDateTime, double startTimeOffset, double timeStep)
        {
            if (timeUnit != eumUnit.eumUsec)
            {
                throw new NotSupportedException("Only a time axis in seconds is supported");
            }
            return new DfsEqCalendarAxis { StartDateTime = startDateTime.AddSeconds(startTimeOffset), TimeStep = timeStep };
        }

        public IDfsSpatialAxis CreateAxisEqD0()
        {
            return new DfsAxis { Text = "" };
        }

        public IDfsSpatialAxis CreateAxisEqD2(eumUnit unit, int xCount, double x0, double dx, int yCount, double y0, double dy)
        {
            return new DfsAxis { Text = string.Join(" ", xCount, DfsFile.Number(x0), DfsFile.Number(dx), yCount, DfsFile.Number(y0), DfsFile.Number(dy)) };
        }
    }

    public class DfsDynamicItemInfo
    {
        internal string Line;
    }

    public class DfsDynamicItemBuilder
    {
        private string name;
        private eumQuantity quantity;
        private DfsSimpleType simpleType;
        private DataValueType valueType;

        public void Set(string itemName, eumQuantity itemQuantity, DfsSimpleType itemType)
        {
            name = itemName;
            quantity = itemQuantity;
            simpleType = itemType;
        }

        public void SetValueType(DataValueType itemValueType)
        {
            valueType = itemValueType;
        }

        /// <summary>
        /// The body is empty in this stub, so the item's spatial axis is not written to the item
        /// line, unlike the library, which stores the axis with the item.
        /// </summary>
        public void SetAxis(IDfsSpatialAxis axis)
        {
        }

        /// <summary>
        /// The body is empty as well, so the reference coordinates are dropped, whereas the library
        /// keeps them with the item.
        /// </summary>
        public void SetReferenceCoordinates(float x, float y, float z)
        {
        }

        public DfsDynamicItemInfo GetDynamicItemInfo()
        {
            return new DfsDynamicItemInfo { Line = DfsFile.ItemLine(name, quantity, simpleType, valueType) };
        }
    }

    /// <summary>Builder of a dfs0 (time series) file; Dfs2Builder adds the grid axis.</summary>
    public class DfsBuilder
    {
        internal string Kind = "dfs0";
        internal readonly List<string> Header = new List<string>();
        internal readonly List<string> Items = new List<string>();
        internal DfsEqCalendarAxis Axis;
        internal DfsFile File;

        public static DfsBuilder Create(string fileTitle, string appTitle, int appVersion)
        {
            return Init(new DfsBuilder(), fileTitle, appTitle, appVersion);
        }

        internal static T Init<T>(T builder, string fileTitle, string appTitle, int appVersion) where T : DfsBuilder
        {
            builder.Header.Add("title: " + fileTitle);
            builder.Header.Add("application: " + appTitle + " " + appVersion);
            return builder;
        }

        public void SetDataType(int dataType)
        {
            Header.Add("datatype: " + dataType);
        }

        public void SetGeographicalProjection(IDfsProjection projection)
        {
            Header.Add("projection: " + projection.WKTString);
        }

        public void SetTemporalAxis(IDfsTemporalAxis axis)
        {
            Axis = (DfsEqCalendarAxis)axis;
        }

        /// <summary>
        /// The body is empty, so no item statistics are stored, while the library records
        /// statistics for the items according to this setting.
        /// </summary>
        public void SetItemStatisticsType(StatType statType)
        {
        }

        public DfsDynamicItemBuilder CreateDynamicItemBuilder()
        {
            return new DfsDynamicItemBuilder();
        }

        public void AddDynamicItem(DfsDynamicItemInfo itemInfo)
        {
            Items.Add(itemInfo.Line);
        }

        public void CreateFile(string fileName)
        {
            File = new DfsFile(fileName, Kind, Header, Axis, Items);
        }

        public IDfsFile GetFile()
        {
            return File;
        }
    }

    public static class DfsFileFactory
    {
        public static IDfsFile DfsGenericOpen(string fileName)
        {
            return new DfsFile(fileName);
        }
    }

    /// <summary>An open file of the text form, for writing (from a builder) or reading.</summary>
    public class DfsFile : IDfsFile
    {
        private readonly StreamWriter writer;
        private readonly DfsEqCalendarAxis axis;
        private readonly int itemCount;
        private readonly Dictionary<Tuple<int, int>, DfsItemData> values = new Dictionary<Tuple<int, int>, DfsItemData>();
        private int nextItem = 1;
        private int nextStep;

        internal DfsFile(string fileName, string kind, IEnumerable<string> header, DfsEqCalendarAxis timeAxis, List<string> items)
        {
            axis = timeAxis;
            itemCount = items.Count;
            writer = new StreamWriter(fileName, false);
            writer.WriteLine("kind: " + kind);
            foreach (string line in header)
            {
                writer.WriteLine(line);
            }
            writer.WriteLine("start: " + axis.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            writer.WriteLine("timestep: " + Number(axis.TimeStep));
            foreach (string line in items)
            {
                writer.WriteLine(line);
            }
            writer.WriteLine("data:");
        }

        /// <summary>
        /// Only the start, the time step, a count of item lines and the data lines are kept.
        /// Titles, projection, axes and item names are skipped, so an opened file offers none of
        /// them, unlike the library's. The number of time steps is the highest step on any data
        /// line plus one.
        /// </summary>
        internal DfsFile(string fileName)
        {
            axis = new DfsEqCalendarAxis();
            bool data = false;
            foreach (string line in System.IO.File.ReadAllLines(fileName))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                if (data)
                {
                    int step = int.Parse(parts[0], CultureInfo.InvariantCulture);
                    int item = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    values[Tuple.Create(item, step)] = new DfsItemData
                    {
                        Data = parts.Skip(3).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()
                    };
                    axis.NumberOfTimeSteps = Math.Max(axis.NumberOfTimeSteps, step + 1);
                    continue;
                }
                int colon = line.IndexOf(':');
                string key = colon < 0 ? "" : line.Substring(0, colon).Trim();
                string value = colon < 0 ? "" : line.Substring(colon + 1).Trim();
                if (key == "start")
                {
                    axis.StartDateTime = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                else if (key == "timestep")
                {
                    axis.TimeStep = double.Parse(value, CultureInfo.InvariantCulture);
                }
                else if (key == "item")
                {
                    itemCount++;
                }
                else if (key == "data")
                {
                    data = true;
                }
            }
            if (!data)
            {
                throw new FormatException(fileName + " has no data: line");
            }
        }

        public IDfsFileInfo FileInfo
        {
            get { return axis; }
        }

        public IDfsItemData ReadItemTimeStep(int itemNumber, int timestepIndex)
        {
            DfsItemData itemData;
            if (!values.TryGetValue(Tuple.Create(itemNumber, timestepIndex), out itemData))
            {
                throw new ArgumentOutOfRangeException("itemNumber", "No data for item " + itemNumber + " at time step " + timestepIndex);
            }
            return itemData;
        }

        public void WriteItemTimeStep(int itemNumber, int timestepIndex, double time, float[] data)
        {
            if (itemNumber < 1 || itemNumber > itemCount)
            {
                throw new ArgumentOutOfRangeException("itemNumber", "The file has no item " + itemNumber);
            }
            writer.WriteLine(timestepIndex + " " + itemNumber + " " + Number(time) + " " + string.Join(" ", data.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            axis.NumberOfTimeSteps = Math.Max(axis.NumberOfTimeSteps, timestepIndex + 1);
            nextItem = itemNumber % itemCount + 1;
            nextStep = nextItem == 1 ? timestepIndex + 1 : timestepIndex;
        }

        public void WriteItemTimeStepNext(double time, float[] data)
        {
            WriteItemTimeStep(nextItem, nextStep, time, data);
        }

        public void Flush()
        {
            writer.Flush();
        }

        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
            }
        }

        internal static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static string ItemLine(string name, eumQuantity quantity, DfsSimpleType simpleType, DataValueType valueType)
        {
            return "item: " + name + " | " + quantity.Item + " | " + quantity.Unit + " | " + simpleType + " | " + valueType;
        }
    }
}

namespace DHI.Generic.MikeZero.DFS.dfs123
{
    public class Dfs2Builder : DfsBuilder
    {
        private float deleteValue = 1e-35f;

        public static new Dfs2Builder Create(string fileTitle, string appTitle, int appVersion)
        {
            Dfs2Builder builder = Init(new Dfs2Builder(), fileTitle, appTitle, appVersion);
            builder.Kind = "dfs2";
            return builder;
        }

        public float DeleteValueFloat
        {
            get { return deleteValue; }
            set { deleteValue = value; }
        }

        public void SetSpatialAxis(IDfsSpatialAxis axis)
        {
            Header.Add("axis: " + axis.Text);
        }

        public void AddDynamicItem(string name, eumQuantity quantity, DfsSimpleType simpleType, DataValueType valueType)
        {
            Items.Add(DfsFile.ItemLine(name, quantity, simpleType, valueType));
        }

        public new void CreateFile(string fileName)
        {
            Header.Add("deletevalue: " + DfsFile.Number(deleteValue));
            File = new Dfs2File(fileName, Kind, Header, Axis, Items);
        }

        public new Dfs2File GetFile()
        {
            return (Dfs2File)File;
        }
    }

    public class Dfs2File : DfsFile
    {
        internal Dfs2File(string fileName, string kind, IEnumerable<string> header, DfsEqCalendarAxis timeAxis, List<string> items)
            : base(fileName, kind, header, timeAxis, items)
        {
        }
    }
}

namespace DHI.Generic.MikeZero.DFS.dfsu
{
    public enum DfsuFileType { Dfsu2D }

    public class DfsuBuilder
    {
        private readonly DfsuFileType fileType;
        private readonly List<string> header = new List<string>();
        private readonly List<string> items = new List<string>();
        private DfsEqCalendarAxis axis;

        private DfsuBuilder(DfsuFileType type)
        {
            fileType = type;
        }

        public static DfsuBuilder Create(DfsuFileType type)
        {
            return new DfsuBuilder(type);
        }

        public void SetNodes(double[] x, double[] y, float[] z, int[] code)
        {
            header.Add("nodes: " + x.Length);
            for (int i = 0; i < x.Length; i++)
            {
                header.Add(DfsFile.Number(x[i]) + " " + DfsFile.Number(y[i]) + " " + DfsFile.Number(z[i]) + " " + code[i]);
            }
        }

        public void SetElements(int[][] elementTable)
        {
            header.Add("elements: " + elementTable.Length);
            foreach (int[] element in elementTable)
            {
                header.Add(string.Join(" ", element));
            }
        }

        public void SetProjection(IDfsProjection projection)
        {
            header.Insert(0, "projection: " + projection.WKTString);
        }

        public void SetTimeInfo(DateTime startDateTime, double timeStepInSeconds)
        {
            axis = new DfsEqCalendarAxis { StartDateTime = startDateTime, TimeStep = timeStepInSeconds };
        }

        public void AddDynamicItem(string name, eumQuantity quantity)
        {
            items.Add(DfsFile.ItemLine(name, quantity, DfsSimpleType.Float, DataValueType.Instantaneous));
        }

        public DfsuFile CreateFile(string fileName)
        {
            return new DfsuFile(fileName, fileType.ToString().Replace("Dfsu", "dfsu"), header, axis, items);
        }
    }

    public class DfsuFile : DfsFile
    {
        internal DfsuFile(string fileName, string kind, IEnumerable<string> header, DfsEqCalendarAxis timeAxis, List<string> items)
            : base(fileName, kind, header, timeAxis, items)
        {
        }
    }
}
