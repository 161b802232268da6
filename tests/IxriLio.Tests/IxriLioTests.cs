/*
 * Tests the logger in two ways: a full run through its entry point, and direct calls to the CSV
 * writer. The full run creates the three named maps in this process and fills them. It then flips
 * the status field to drive two sessions, and watches the data folder for the files each one
 * leaves. The writer tests marshal zeroed pages with page<T> and swap the writer's stream for
 * memory. They read rows back with rowsOf and cellsOf, then find cells by column name through the
 * writer's columnHeaders. The constructor and Dispose set the culture to invariant and then
 * restore it.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace MimeNix
{
    /// <summary>
    /// Runs a whole session through the logger's entry point, then checks the writer's rules. Each
    /// test leaves the user's "IxriLio Data" folder as it found it.
    /// </summary>
    public class IxriLioTests : IDisposable
    {
        static readonly string dataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IxriLio Data");
        /// <summary>
        /// Read when the test class is built, before any test can create the folder, so Dispose
        /// knows whether the folder came from the test.
        /// </summary>
        readonly bool dataFolderExisted = Directory.Exists(dataFolderPath);
        readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public IxriLioTests()
        {
            // Rows are written in the current culture; the expected values are invariant.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // CurrentCulture covers only this thread; the default also reaches threads started
            // later, such as the reader's thread and the thread that runs Main.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = null;
            // The folder is removed only when this test created it and left it empty, so a folder
            // the user already had is never touched.
            if (!dataFolderExisted && Directory.Exists(dataFolderPath) && !Directory.EnumerateFileSystemEntries(dataFolderPath).Any())
            {
                Directory.Delete(dataFolderPath);
            }
        }

        /// <summary>
        /// Hands the lines that a test adds to Console.ReadLine, waiting until there is one.
        /// </summary>
        class ConsoleInput : TextReader
        {
            public readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            /// <summary>
            /// Take blocks until a test adds a line, so the logger's Console.ReadLine waits here
            /// instead of returning at once.
            /// </summary>
            public override string ReadLine()
            {
                return lines.Take();
            }
        }

        [Fact]
        public void loggerWritesALiveSessionToGzipAndStopsOnALine()
        {
            TextReader consoleIn = Console.In;
            TextWriter consoleOut = Console.Out;
            ConsoleInput input = new ConsoleInput();
            StringWriter output = new StringWriter();
            // The reader thread and the test both print, so output goes through a synchronized
            // wrapper; printed locks that same wrapper before taking its snapshot.
            TextWriter syncOutput = TextWriter.Synchronized(output);
            Func<string> printed = () => { lock (syncOutput) { return output.ToString(); } };
            // Files already in the folder are listed first so that written() returns only this
            // test's files, both while waiting and when deleting in finally.
            string[] before = Directory.Exists(dataFolderPath) ? Directory.GetFiles(dataFolderPath) : new string[0];
            Func<string[]> written = () => Directory.Exists(dataFolderPath) ? Directory.GetFiles(dataFolderPath).Except(before).ToArray() : new string[0];
            Console.SetIn(input);
            Console.SetOut(syncOutput);
            try
            {
                // Under Mono a named map is shared within the process, so these are the maps the
                // reader opens.
                using (MemoryMappedFile staticFile = MemoryMappedFile.CreateOrOpen("Local\\acpmf_static", 688))
                using (MemoryMappedFile graphicsFile = MemoryMappedFile.CreateOrOpen("Local\\acpmf_graphics", 1688))
                using (MemoryMappedFile physicsFile = MemoryMappedFile.CreateOrOpen("Local\\acpmf_physics", 712))
                using (MemoryMappedViewAccessor staticPage = staticFile.CreateViewAccessor())
                using (MemoryMappedViewAccessor graphicsPage = graphicsFile.CreateViewAccessor())
                using (MemoryMappedViewAccessor physicsPage = physicsFile.CreateViewAccessor())
                {
                    // Offsets follow the page layouts: 68 carModel, 134 track, 200 playerName, 400
                    // sectorCount; then physics 16 gear, 20 rpms, 28 speedKmh, 208 heading, 276
                    // turboBoost.
                    writeText(staticPage, 68, "bmw_m4_gt3");
                    writeText(staticPage, 134, "zolder");
                    writeText(staticPage, 200, "Ada");
                    staticPage.Write(400, 3);
                    physicsPage.Write(16, 4);
                    physicsPage.Write(20, 7200);
                    physicsPage.Write(28, 180.5f);
                    // Offset 48 is 44 + 4, so this sets accG[1], which the log names "accG lon".
                    physicsPage.Write(48, 0.5f);
                    physicsPage.Write(208, 1.25f);
                    physicsPage.Write(276, 1.5f);
                    writeText(graphicsPage, 12, "1:02:345");
                    graphicsPage.Write(136, 3);
                    graphicsPage.Write(140, 62345);
                    // 256 + 1 * 3 * 4 = 268, which is the x, y, z of car 1, matching the
                    // playerCarID of 1 written next.
                    graphicsPage.WriteArray(268, new[] { 10f, 20f, 30f }, 0, 3);
                    graphicsPage.Write(1216, 1);
                    // Status is written last, so the reader sees the other fields already in place
                    // when the session turns live.
                    graphicsPage.Write(4, (int)AC_STATUS.AC_LIVE);

                    // Main blocks on Console.ReadLine, so it runs on its own thread while the test
                    // keeps driving the pages.
                    Thread main = new Thread(() => typeof(ACCSharedMemoryReader).Assembly.EntryPoint.Invoke(null, null));
                    main.Start();
                    waitFor(() => written().Any(file => file.EndsWith(".csv")));
                    Thread.Sleep(500);
                    // Under Mono each mapped view of a named map shows in /proc/self/maps as a
                    // mono.anonmap file: the test holds three, and the reader one at a time.
                    Assert.InRange(File.ReadLines("/proc/self/maps").Count(line => line.Contains("mono.anonmap")), 3, 4);
                    graphicsPage.Write(4, (int)AC_STATUS.AC_OFF);
                    // Going to AC_OFF must replace the open .csv with a .csv.gz; the wait checks
                    // both conditions.
                    waitFor(() => written().Any(file => file.EndsWith(".csv.gz")) && !written().Any(file => file.EndsWith(".csv")));

                    // A second session is still live when the logger is stopped.
                    writeText(staticPage, 134, "misano");
                    graphicsPage.Write(4, (int)AC_STATUS.AC_LIVE);
                    waitFor(() => written().Any(file => file.EndsWith(".csv")));
                    // This line ends Main's ReadLine, which stops the reader while the second
                    // session is still live.
                    input.lines.Add("");
                    Assert.True(main.Join(5000));
                    waitFor(() => printed().Contains("readThread Stopped !"));
                }

                Assert.Contains("readThread Started !", printed());
                string[] files = written().OrderBy(file => file).ToArray();
                // Sorting puts misano before zolder; "ixriLio_" plus either six-letter track and
                // "_" makes 15 characters, and both files must be gzipped.
                Assert.Equal(new[] { "ixriLio_misano_", "ixriLio_zolder_" }, files.Select(file => Path.GetFileName(file).Substring(0, 15)));
                Assert.All(files, file => Assert.EndsWith(".csv.gz", file));
                // files[1] is the zolder session, the one that carries the values written above.
                string gzipFile = files[1];
                string log;
                using (StreamReader reader = new StreamReader(new GZipStream(File.OpenRead(gzipFile), CompressionMode.Decompress)))
                {
                    log = reader.ReadToEnd();
                }
                Assert.Contains("\"carModel\",\"bmw_m4_gt3\"", log);
                Assert.Contains("\"track\",\"zolder\"", log);
                Assert.Contains("\"playerName\",\"Ada\"", log);
                Assert.Contains("\"sectorCount\",\"3\"", log);
                string[][] rows = cellsOf(log);
                string[] names = { "gear", "rpms", "speedKmh", "accG lon", "heading", "boost", "status", "position", "currentTime", "iCurrentTime", "carCoordinates x", "carCoordinates y", "carCoordinates z" };
                // rows[14] holds column names, rows[15] units, and rows[16] the first data row;
                // iCurrentTime 62345 ms shows as 62.345 seconds.
                Assert.Equal(new[] { "4", "7200", "180.5", "0.5", "1.25", "1.5", "AC_LIVE", "3", "1:02:345", "62.345", "10", "20", "30" }, names.Select(name => rows[16][Array.IndexOf(rows[14], name)]));
            }
            finally
            {
                // Lets a failed run's Main return too.
                input.lines.Add("");
                Console.SetIn(consoleIn);
                Console.SetOut(consoleOut);
                foreach (string file in written())
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void headingGateHoldsRowsBackUntilHeadingPassesOneThousandthThenStaysOpen()
        {
            IxriLioCSVFileWriter writer = writerInMemory();
            ACCPhysicsData physicsData = page<ACCPhysicsData>(712);
            // The gate opens only at 0.25: 0, 0.0005 and the earlier -1 are held back. After that,
            // the later 0 and -1 are written too.
            foreach (float heading in new[] { 0f, 0.0005f, -1f, 0.25f, 0f, -1f })
            {
                physicsData.heading = heading;
                writer.writeLine(page<ACCStaticData>(688), page<ACCGraphicData>(1688), physicsData);
            }

            Assert.Equal(new[] { "0.25", "0", "-1" }, rowsOf(writer).Select(row => cell(writer, row, "heading")));
        }

        [Fact]
        public void noRowIsWrittenWhileCurrentTimeHoldsAMinus()
        {
            IxriLioCSVFileWriter writer = writerInMemory();
            ACCGraphicData graphicData = page<ACCGraphicData>(1688);
            ACCPhysicsData physicsData = page<ACCPhysicsData>(712);
            // A heading of 0.25 opens the gate, so only currentTime decides which rows appear.
            physicsData.heading = 0.25f;
            foreach (string currentTime in new[] { "1:02:345", "-:--:---", "1:02:400" })
            {
                // GetBytes gives an unpadded array; only the middle value, which holds '-', must
                // produce no row.
                graphicData.currentTime = Encoding.Unicode.GetBytes(currentTime);
                writer.writeLine(page<ACCStaticData>(688), graphicData, physicsData);
            }

            Assert.Equal(new[] { "1:02:345", "1:02:400" }, rowsOf(writer).Select(row => cell(writer, row, "currentTime")));
        }

        [Fact]
        public void headingAndUnitRowsLineUpWithTheDataRows()
        {
            IxriLioCSVFileWriter writer = writerInMemory();
            // The header goes first, so its metadata rows come before the column row.
            writer.writeHeaderToCurrentFile(page<ACCStaticData>(688));
            ACCPhysicsData physicsData = page<ACCPhysicsData>(712);
            physicsData.heading = 0.25f;
            physicsData.turboBoost = 1.5f;
            physicsData.clutch = 0.75f;
            writer.writeLine(page<ACCStaticData>(688), page<ACCGraphicData>(1688), physicsData);

            // 14 metadata rows come before the column, unit and data rows.
            string[][] rows = rowsOf(writer);
            // 14 metadata rows, plus one column row, one unit row and one data row, make 17.
            Assert.Equal(17, rows.Length);
            Assert.Equal(rows[14], cellsOf(writer.columnHeaders)[0]);
            Assert.Equal(rows[14].Length, rows[15].Length);
            Assert.Equal(rows[14].Length, rows[16].Length);
            // Zip pairs each column with its unit, and Where drops columns whose unit is empty.
            // This leaves these 12 in column order.
            Assert.Equal(new[] { "accG lat g", "accG lon g", "accG vert g", "rpms rpm", "speedKmh km/h", "steerAngle deg", "iLastTime sec", "distanceTraveled m", "carCoordinates x m", "carCoordinates y m", "carCoordinates z m", "boost bar" },
                rows[14].Zip(rows[15], (column, unit) => column + " " + unit).Where(pair => !pair.EndsWith(" ")));
            // turboBoost appears in the log under the column name "boost".
            Assert.Equal("1.5", cell(writer, rows[16], "boost"));
            Assert.Equal("0.75", cell(writer, rows[16], "clutch"));
        }

        [Fact]
        public void lapTimesAreWrittenInSeconds()
        {
            IxriLioCSVFileWriter writer = writerInMemory();
            ACCGraphicData graphicData = page<ACCGraphicData>(1688);
            // Milliseconds become seconds: 83456 → 83.456, 61500 → 61.5, 60000 → 60, with trailing
            // zeros dropped.
            graphicData.iCurrentTime = 83456;
            graphicData.iLastTime = 61500;
            graphicData.iBestTime = 60000;
            ACCPhysicsData physicsData = page<ACCPhysicsData>(712);
            physicsData.heading = 0.25f;
            writer.writeLine(page<ACCStaticData>(688), graphicData, physicsData);

            string[] row = rowsOf(writer).Single();
            Assert.Equal(new[] { "83.456", "61.5", "60" }, new[] { "iCurrentTime", "iLastTime", "iBestTime" }.Select(name => cell(writer, row, name)));
        }

        static void writeText(MemoryMappedViewAccessor page, int offset, string text)
        {
            // No terminator is written, so a shorter text written over a longer one would keep the
            // old tail; misano and zolder have the same length.
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            page.WriteArray(offset, bytes, 0, bytes.Length);
        }

        static void waitFor(Func<bool> condition)
        {
            // The helper polls every 20 ms and fails through Assert once 10 seconds pass.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Marshals a zeroed page of the given size, as the reader does, so every array is there.
        /// </summary>
        static T page<T>(int size)
        {
            // Pinning keeps the buffer's address fixed while PtrToStructure reads it; zeroed bytes
            // give zero numbers and full-size arrays for each ByValArray field.
            GCHandle handle = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        static IxriLioCSVFileWriter writerInMemory()
        {
            IxriLioCSVFileWriter writer = new IxriLioCSVFileWriter();
            // A MemoryStream-backed writer keeps rows off disk; rowsOf reads them back from this
            // stream.
            writer.logOutputStream = new StreamWriter(new MemoryStream());
            return writer;
        }

        static string[][] rowsOf(IxriLioCSVFileWriter writer)
        {
            // Buffered text must reach the MemoryStream before ToArray copies it.
            writer.logOutputStream.Flush();
            return cellsOf(Encoding.UTF8.GetString(((MemoryStream)writer.logOutputStream.BaseStream).ToArray()));
        }

        static string[][] cellsOf(string text)
        {
            // Rows end with "\r\r\n". Each row loses its outer quotes and is split where "," sits
            // between quotes, so "a","b" gives [a, b].
            return text.Split(new[] { "\r\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Substring(1, line.Length - 2).Split(new[] { "\",\"" }, StringSplitOptions.None)).ToArray();
        }

        static string cell(IxriLioCSVFileWriter writer, string[] row, string column)
        {
            // The column's position comes from the first line of the writer's own header, so a
            // lookup follows any change in column order.
            return row[Array.IndexOf(cellsOf(writer.columnHeaders)[0], column)];
        }
    }
}
