/*
 * Writes one CSV log per session from the simulator's shared-memory structures and turns each
 * finished log into a gzip file. The constructor makes sure a data folder exists under the user's
 * Documents folder. startNewFile then creates a timestamped file, writes the metadata, column and
 * unit heading rows, and marks the writer open. writeLine is called repeatedly with the static,
 * graphic and physics structures and appends one row per call once its checks pass. closeFile
 * closes the stream and passes the path to Compress, which writes a .gz file beside it and deletes
 * the plain CSV.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace MimeNix
{
    class IxriLioCSVFileWriter
    {
        /// <summary>
        /// Set once by the constructor; startNewFile builds every file path from it.
        /// </summary>
        public string dataFolderPath;
        /// <summary>
        /// Null before the first startNewFile and again after closeFile. writeLine and
        /// writeHeaderToCurrentFile write to it without a null check, so they need a file to be
        /// open.
        /// </summary>
        public StreamWriter logOutputStream;
        /// <summary>
        /// Becomes true only after the headings are written and false at the start of closeFile.
        /// Nothing in this class reads it, so callers can use it to decide whether writeLine may be
        /// called.
        /// </summary>
        public bool isOpen;
        /// <summary>
        /// Full path of the CSV being written. closeFile passes it to Compress, so it must still
        /// name the file that was just closed.
        /// </summary>
        public string currentFileName = "";
        /// <summary>
        /// Reset to true for every new file, so each file holds back rows until writeLine sees a
        /// valid heading.
        /// </summary>
        public bool waitingForFirstHeading = true;

        /// <summary>
        /// Holds one quoted cell per value that writeLine writes, in the same order. packetId
        /// appears twice: the physics packet id comes first and the graphic packet id later. Adding
        /// or moving a column here means changing writeLine at the same position.
        /// </summary>
        public string columnHeaders = "\"accG lat\",\"accG lon\",\"accG vert\",\"brake\",\"camberRAD fl\",\"camberRAD fr\",\"camberRAD rl\",\"camberRAD rr\",\"carDamage1\",\"carDamage2\",\"carDamage3\",\"carDamage4\",\"carDamage5\",\"cgHeight\",\"drs\",\"tc\",\"fuel\",\"gas\",\"gear\",\"numberOfTyresOut\",\"packetId\",\"heading\",\"pitch\",\"roll\",\"rpms\",\"speedKmh\",\"steerAngle\",\"suspensionTravel fl\",\"suspensionTravel fr\",\"suspensionTravel bl\",\"suspensionTravel br\",\"tyreCoreTemperature fl\",\"tyreCoreTemperature fr\",\"tyreCoreTemperature bl\",\"tyreCoreTemperature br\",\"tyreDirtyLevel fl\",\"tyreDirtyLevel fr\",\"tyreDirtyLevel bl\",\"tyreDirtyLevel br\",\"tyreWear fl\",\"tyreWear fr\",\"tyreWear bl\",\"tyreWear br\",\"velocity x\",\"velocity y\",\"velocity z\",\"wheelAngularSpeed fl\",\"wheelAngularSpeed fr\",\"wheelAngularSpeed bl\",\"wheelAngularSpeed br\",\"wheelLoad fl\",\"wheelLoad fr\",\"wheelLoad bl\",\"wheelLoad br\",\"wheelSlip fl\",\"wheelSlip fr\",\"wheelSlip bl\",\"wheelSlip br\",\"wheelsPressure fl\",\"wheelsPressure fr\",\"wheelsPressure bl\",\"wheelsPressure br\",\"packetId\",\"status\",\"session\",\"completedLaps\",\"position\",\"currentTime\",\"iCurrentTime\",\"iLastTime\",\"iBestTime\",\"sessionTimeLeft\",\"distanceTraveled\",\"isInPit\",\"currentSectorIndex\",\"lastSectorTime\",\"numberOfLaps\",\"replayTimeMultiplier\",\"normalizedCarPosition\",\"carCoordinates x\",\"carCoordinates y\",\"carCoordinates z\",\"boost\",\"clutch\"";
        /// <summary>
        /// Lines up cell by cell with columnHeaders; an empty quoted cell means the column has no
        /// unit.
        /// </summary>
        public string unitHeaders = "\"g\",\"g\",\"g\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"rpm\",\"km/h\",\"deg\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"sec\",\"\",\"\",\"m\",\"\",\"\",\"\",\"\",\"\",\"\",\"m\",\"m\",\"m\",\"bar\",\"\"";

        /// <summary>
        /// SpecialFolder.Personal resolves to the user's Documents folder on Windows.
        /// CreateDirectory is called only when the folder is missing, so existing logs are left in
        /// place.
        /// </summary>
        public IxriLioCSVFileWriter()
        {
            // get path to personal documents folder on machine
            string personalFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            

            // check if directory exists, if not create it
            dataFolderPath = Path.Combine(personalFolderPath, "IxriLio Data");
            if (!Directory.Exists(dataFolderPath))
            {
                Console.WriteLine("IxriLio Data Directory does not exist, creating ...");
                Directory.CreateDirectory(dataFolderPath);
            }
        }

        /// <summary>
        /// Replaces logOutputStream and currentFileName without closing or compressing an earlier
        /// file, so callers should call closeFile first if one is open. Returns true once the
        /// headings are written.
        /// </summary>
        public bool startNewFile(ACCStaticData staticData)
        {   
            // generate file name and file path
            string fileName = "ixriLio_" + System.Text.Encoding.Unicode.GetString(staticData.track).Replace("\0", "") + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".csv";
            // The track name comes from a fixed-size byte array decoded as UTF-16, with its NUL
            // padding removed. The yyyy_MM_dd_HH_mm_ss stamp uses only underscores, so the name is
            // valid on disk and files sort by start time.
            currentFileName = Path.Combine(dataFolderPath, fileName);


            // open new log file and output metadata and column descriptions
            logOutputStream = new StreamWriter(Path.Combine(dataFolderPath, fileName));


            if (logOutputStream == null)
            {
                Console.WriteLine("Could not open file for writing: " + Path.Combine(dataFolderPath, fileName));
                return false;
            }

            // Headings go out before isOpen is set, so the first data row always follows the unit
            // row.
            writeHeaderToCurrentFile(staticData);
            
            isOpen = true;
            // Clears any heading state left over from the previous file.
            waitingForFirstHeading = true;

            return true;
        }

        /// <summary>
        /// Writes every metadata line as a two-cell quoted key,value pair. The text fields are
        /// decoded from UTF-16 byte arrays with trailing NULs stripped, the same way the file name
        /// is built.
        /// </summary>
        public void writeHeaderToCurrentFile(ACCStaticData staticData)
        {
            logOutputStream.Write("\"Format\",\"Assetto Corsa Competizione CSV File\"" + "\r\r\n");
            logOutputStream.Write("\"Data Source\",\"Assetto Corsa Competizione\"" + "\r\r\n");
            logOutputStream.Write("\"Date\",\"" + DateTime.Now.ToString("MM/dd/yy") + "\"" + "\r\r\n");
            logOutputStream.Write("\"Time\",\"" + DateTime.Now.ToString("HH:mm:ss") + "\"" + "\r\r\n");
            logOutputStream.Write("\"smVersion\",\"" + System.Text.Encoding.Unicode.GetString(staticData.smVersion).Replace("\0", "") + "\"" + "\r\r\n");
            logOutputStream.Write("\"acVersion\",\"" + System.Text.Encoding.Unicode.GetString(staticData.acVersion).Replace("\0", "") + "\"" + "\r\r\n");
            logOutputStream.Write("\"numberOfSessions\",\"" + staticData.numberOfSessions.ToString() + "\"" + "\r\r\n");
            logOutputStream.Write("\"numCars\",\"" + staticData.numCars.ToString() + "\"" + "\r\r\n");
            logOutputStream.Write("\"carModel\",\"" + System.Text.Encoding.Unicode.GetString(staticData.carModel).Replace("\0", "") + "\"" + "\r\r\n");
            logOutputStream.Write("\"track\",\"" + System.Text.Encoding.Unicode.GetString(staticData.track).Replace("\0", "") + "\"" + "\r\r\n");
            logOutputStream.Write("\"playerName\",\"" + System.Text.Encoding.Unicode.GetString(staticData.playerName).Replace("\0", "") + "\"" + "\r\r\n");
            logOutputStream.Write("\"playerNick\",\"" + System.Text.Encoding.Unicode.GetString(staticData.playerNick).Replace("\0", "") + "\"" + "\r\r\n");
            logOutputStream.Write("\"playerSurname\",\"" + System.Text.Encoding.Unicode.GetString(staticData.playerSurname).Replace("\0", "") + "\"" + "\r\r\n");
            // The extra line ending after sectorCount leaves a blank line between the metadata and
            // the column headings.
            logOutputStream.Write("\"sectorCount\",\"" + staticData.sectorCount.ToString() + "\"" + "\r\r\n" + "\r\r\n");
            
            // The column row and then the unit row are each followed by a blank line before the
            // data rows start.
            logOutputStream.Write(columnHeaders);
            logOutputStream.Write("\r\r\n" + "\r\r\n");
            logOutputStream.Write(unitHeaders);
            logOutputStream.Write("\r\r\n" + "\r\r\n");
        }

        /// <summary>
        /// Appends one row only when two gates pass. The heading gate opens once per file and stays
        /// open; the currentTime check runs on every call.
        /// </summary>
        public void writeLine(ACCStaticData staticData, ACCGraphicData graphicData, ACCPhysicsData physicsData)
        {
            if (waitingForFirstHeading)
            {
                // A heading of 0.0005, 0, or any negative value returns without writing. The first
                // call with, for example, 0.25 opens the gate and writes that same row.
                if (physicsData.heading > 0.001)
                {
                    waitingForFirstHeading = false;
                }
                else
                {
                    return;
                }
            }

            // Even after the heading gate has opened, no row is written while the currentTime text
            // contains a minus sign.
            if (System.Text.Encoding.Unicode.GetString(graphicData.currentTime).Replace("\0", "").Contains("-"))
            {
                return;
            }

            // The first of three Write calls that together make up one row. Values use ToString in
            // the current culture; quoting every cell keeps a decimal comma inside its own cell.
            logOutputStream.Write("\"" + physicsData.accG[0].ToString()
                + "\",\"" + physicsData.accG[1].ToString()
                + "\",\"" + physicsData.accG[2].ToString()
                + "\",\"" + physicsData.brake.ToString()
                + "\",\"" + physicsData.camberRAD[0].ToString()
                + "\",\"" + physicsData.camberRAD[1].ToString()
                + "\",\"" + physicsData.camberRAD[2].ToString()
                + "\",\"" + physicsData.camberRAD[3].ToString()
                + "\",\"" + physicsData.carDamage[0].ToString()
                + "\",\"" + physicsData.carDamage[1].ToString()
                + "\",\"" + physicsData.carDamage[2].ToString()
                + "\",\"" + physicsData.carDamage[3].ToString()
                + "\",\"" + physicsData.carDamage[4].ToString()
                + "\",\"" + physicsData.cgHeight.ToString()
                + "\",\"" + physicsData.drs.ToString()
                + "\",\"" + physicsData.tc.ToString()
                + "\",\"" + physicsData.fuel.ToString()
                + "\",\"" + physicsData.gas.ToString()
                + "\",\"" + physicsData.gear.ToString()
                + "\",\"" + physicsData.numberOfTyresOut.ToString()
                + "\",\"" + physicsData.packetId.ToString()
                + "\",\"" + physicsData.heading.ToString()
                + "\",\"" + physicsData.pitch.ToString()
                + "\",\"" + physicsData.roll.ToString()
                + "\",\"" + physicsData.rpms.ToString()
                + "\",\"" + physicsData.speedKmh.ToString()
                + "\",\"" + physicsData.steerAngle.ToString()
                + "\",\"" + physicsData.suspensionTravel[0].ToString()
                + "\",\"" + physicsData.suspensionTravel[1].ToString()
                + "\",\"" + physicsData.suspensionTravel[2].ToString()
                + "\",\"" + physicsData.suspensionTravel[3].ToString()
                + "\",\"" + physicsData.tyreCoreTemperature[0].ToString()
                + "\",\"" + physicsData.tyreCoreTemperature[1].ToString()
                + "\",\"" + physicsData.tyreCoreTemperature[2].ToString()
                + "\",\"" + physicsData.tyreCoreTemperature[3].ToString()
                + "\",\"" + physicsData.tyreDirtyLevel[0].ToString()
                + "\",\"" + physicsData.tyreDirtyLevel[1].ToString()
                + "\",\"" + physicsData.tyreDirtyLevel[2].ToString()
                + "\",\"" + physicsData.tyreDirtyLevel[3].ToString()
                + "\",\"" + physicsData.tyreWear[0].ToString()
                + "\",\"" + physicsData.tyreWear[1].ToString()
                + "\",\"" + physicsData.tyreWear[2].ToString()
                + "\",\"" + physicsData.tyreWear[3].ToString()
                + "\",\"" + physicsData.velocity[0].ToString()
                + "\",\"" + physicsData.velocity[1].ToString()
                + "\",\"" + physicsData.velocity[2].ToString()
                + "\",\"" + physicsData.wheelAngularSpeed[0].ToString()
                + "\",\"" + physicsData.wheelAngularSpeed[1].ToString()
                + "\",\"" + physicsData.wheelAngularSpeed[2].ToString()
                + "\",\"" + physicsData.wheelAngularSpeed[3].ToString()
                + "\",\"" + physicsData.wheelLoad[0].ToString()
                + "\",\"" + physicsData.wheelLoad[1].ToString()
                + "\",\"" + physicsData.wheelLoad[2].ToString()
                + "\",\"" + physicsData.wheelLoad[3].ToString()
                + "\",\"" + physicsData.wheelSlip[0].ToString()
                + "\",\"" + physicsData.wheelSlip[1].ToString()
                + "\",\"" + physicsData.wheelSlip[2].ToString()
                + "\",\"" + physicsData.wheelSlip[3].ToString()
                + "\",\"" + physicsData.wheelsPressure[0].ToString()
                + "\",\"" + physicsData.wheelsPressure[1].ToString()
                + "\",\"" + physicsData.wheelsPressure[2].ToString()
                + "\",\"" + physicsData.wheelsPressure[3].ToString()
                + "\",\"" + graphicData.packetId.ToString()
                + "\",\"" + graphicData.status.ToString()
                + "\",\"" + graphicData.session.ToString()
                + "\",\"" + graphicData.completedLaps.ToString()
                + "\",\"" + graphicData.position.ToString()
                + "\",");

            // Find out what the current lap time is
            string currentLapTimeString = System.Text.Encoding.Unicode.GetString(graphicData.currentTime).Replace("\0", "");

            if (currentLapTimeString.Contains("-"))
            {
                logOutputStream.Write("\"0:00:100\",\"0.1\",");
            }
            else
            {
                // Writes the lap time text as given, then iCurrentTime converted from milliseconds
                // to seconds; for example, 83456 is written as 83.456.
                logOutputStream.Write("\"" + currentLapTimeString + "\",\"" + (graphicData.iCurrentTime / 1000f).ToString() + "\",");
            }

            // iLastTime and iBestTime are converted to seconds like iCurrentTime. carCoordinates
            // holds one x, y, z triple per car, so for playerCarID 2 the code reads indices 6, 7
            // and 8. The row ends with turboBoost in the boost column and clutch.
            logOutputStream.Write("\"" + (graphicData.iLastTime / 1000f).ToString()
                + "\",\"" + (graphicData.iBestTime / 1000f).ToString()
                + "\",\"" + graphicData.sessionTimeLeft.ToString()
                + "\",\"" + graphicData.distanceTraveled.ToString()
                + "\",\"" + graphicData.isInPit.ToString()
                + "\",\"" + graphicData.currentSectorIndex.ToString()
                + "\",\"" + graphicData.lastSectorTime.ToString()
                + "\",\"" + graphicData.numberOfLaps.ToString()
                + "\",\"" + graphicData.replayTimeMultiplier.ToString()
                + "\",\"" + graphicData.normalizedCarPosition.ToString()
                + "\",\"" + graphicData.carCoordinates[graphicData.playerCarID * 3].ToString()
                + "\",\"" + graphicData.carCoordinates[graphicData.playerCarID * 3 + 1].ToString()
                + "\",\"" + graphicData.carCoordinates[graphicData.playerCarID * 3 + 2].ToString()
                + "\",\"" + physicsData.turboBoost.ToString()
                + "\",\"" + physicsData.clutch.ToString()
                + "\"" + "\r\r\n");

            
        }

        /// <summary>
        /// isOpen is cleared first. Calling this a second time finds the stream already null and
        /// does nothing else.
        /// </summary>
        public void closeFile()
        {
            isOpen = false;

            if (logOutputStream != null)
            {
                // Closing flushes the buffered text and releases the file. Both must happen before
                // Compress can read the whole file and then delete it.
                logOutputStream.Close();
                logOutputStream = null;
                Compress(currentFileName);
            }
        }

        /// <summary>
        /// The nested using blocks dispose the GZipStream before the compressed FileStream, so the
        /// gzip trailer is written before the .gz file closes. The original stream is also closed
        /// before File.Delete runs.
        /// </summary>
        private void Compress(string filePath)
        {
            using (FileStream    originalFileStream   = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            using (FileStream    compressedFileStream = new FileStream(filePath + ".gz", FileMode.OpenOrCreate, FileAccess.ReadWrite))
            using (GZipStream    gZipStream           = new GZipStream(compressedFileStream, CompressionMode.Compress))
            {
                // Copies from the start of the freshly opened CSV to its end, so the .gz file
                // holds the complete log.
                originalFileStream.CopyTo(gZipStream);
            }
            // Runs only after every stream is disposed, so only the compressed copy remains.
            File.Delete(filePath);
        }
    }
}
