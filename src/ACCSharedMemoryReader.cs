/*
 * Polls three named shared-memory maps on a background thread and marshals a fixed-size block from
 * each into static, graphics and physics structures. The constructor opens the maps and starts the
 * thread, and Instance hands out one shared object. Each pass publishes the three structures under
 * a lock on the instance and drives a CSV writer from the graphics status: a live status starts or
 * extends a log, and an off status closes it. After stopReader ends the loop, the pinned buffers
 * are released and any log is closed.
 */
using System;
using System.Windows.Forms;

namespace MimeNix
{
    class ACCSharedMemoryReader
    {
        static string physicsFilename = "Local\\acpmf_physics";
        static string graphicsFilename = "Local\\acpmf_graphics";
        static string staticFilename = "Local\\acpmf_static";

        /// <summary>
        /// Each buffer is 2048 bytes, which is larger than any block read into it (688, 1320 or 712
        /// bytes), so a full read always fits.
        /// </summary>
        byte[] staticBuffer = new byte[2048];
        byte[] graphicsBuffer = new byte[2048];
        byte[] physicsBuffer = new byte[2048];

        /// <summary>
        /// Holds the single object created by Instance; the constructor is protected so that other
        /// code goes through that method.
        /// </summary>
        private static ACCSharedMemoryReader _instance = null;

        bool shouldStopReader;
        System.Threading.Thread reader;
        System.IO.MemoryMappedFiles.MemoryMappedFile physicsFile;
        System.IO.MemoryMappedFiles.MemoryMappedFile graphicsFile;
        System.IO.MemoryMappedFiles.MemoryMappedFile staticFile;


        /// <summary>
        /// Written only by the reader thread, inside lock(this), so a caller that locks the same
        /// object reads three values taken in the same pass.
        /// </summary>
        public ACCGraphicData latestGraphicData;
        public ACCPhysicsData latestPhysicsData;
        public ACCStaticData latestStaticData;
        /// <summary>
        /// Stays null until the reader thread first sees a live or off status.
        /// </summary>
        public IxriLioCSVFileWriter logFileWriter = null;

        protected ACCSharedMemoryReader()
        {
            try
            {
                // CreateOrOpen creates the map with the given capacity if no process has made it
                // yet, so opening succeeds before the producer runs; reads then return zero-filled
                // blocks.
                this.physicsFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(ACCSharedMemoryReader.physicsFilename, 712);
                this.graphicsFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(ACCSharedMemoryReader.graphicsFilename, 1688);
                this.staticFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(ACCSharedMemoryReader.staticFilename, 688);
            } catch (System.IO.IOException e)
            {
                MessageBox.Show("Failed to open physics shared memory file :" + e.Message);
                // The thread is never created on this path, so the latest fields keep their
                // default values.
                return;
            }

            this.reader = new System.Threading.Thread(readThread);
            reader.Start();
        }

        public void stopReader()
        {
            // The loop checks this once per pass, so the thread stops after its current iteration
            // and then closes a log that is still open.
            this.shouldStopReader = true;
        }

        public void readThread()
        {
            System.Console.WriteLine("readThread Started !");
            bool validData = false;
            
            // Start from default structures so that a block whose first read comes up short still
            // has a value to publish.
            ACCStaticData tmp_staticData = new ACCStaticData();
            ACCGraphicData tmp_graphicData = new ACCGraphicData();
            ACCPhysicsData tmp_physicsData = new ACCPhysicsData();

            // The buffers stay pinned while the thread runs, so the addresses taken for marshalling
            // cannot be moved by the garbage collector.
            System.Runtime.InteropServices.GCHandle staticHandle = System.Runtime.InteropServices.GCHandle.Alloc(staticBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            System.Runtime.InteropServices.GCHandle graphicsHandle = System.Runtime.InteropServices.GCHandle.Alloc(graphicsBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            System.Runtime.InteropServices.GCHandle physicsHandle = System.Runtime.InteropServices.GCHandle.Alloc(physicsBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);

            while (!shouldStopReader)
            {
                try
                {
                    int len;
                    using (var view = staticFile.CreateViewStream())
                    {
                        // A view stream starts at offset 0, and disposing it right after the copy
                        // means no view is held between passes.
                        len = view.Read(staticBuffer, 0, 688);
                    }
                    // On a short read the temporary keeps the last good structure: if this read
                    // returns 600 bytes, the previous pass's static data is published again.
                    if ( len == 688)
                    {
                        tmp_staticData = (ACCStaticData)System.Runtime.InteropServices.Marshal.PtrToStructure(System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(staticBuffer, 0), typeof(ACCStaticData));
                    } else {
                        System.Console.WriteLine("Static data read failed !");
                    }

                    using (var view = graphicsFile.CreateViewStream())
                    {
                        // Only the first 1320 bytes of the 1688-byte map are copied and marshalled
                        // into the graphics structure.
                        len = view.Read(graphicsBuffer, 0, 1320);
                    }
                    if ( len == 1320)
                    {
                        tmp_graphicData = (ACCGraphicData)System.Runtime.InteropServices.Marshal.PtrToStructure(System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(graphicsBuffer, 0), typeof(ACCGraphicData));
                    } else
                    {
                        System.Console.WriteLine("Graphic data read failed !");
                    }

                    using (var view = physicsFile.CreateViewStream())
                    {
                        len = view.Read(physicsBuffer, 0, 712);
                    }
                    if ( len == 712)
                    {
                        tmp_physicsData = (ACCPhysicsData)System.Runtime.InteropServices.Marshal.PtrToStructure(System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(physicsBuffer, 0), typeof(ACCPhysicsData));
                    } else
                    {
                        System.Console.WriteLine("Physics data read failed !");
                    }


                    // Set whatever the read lengths were, so short reads still lead to publishing;
                    // only an access violation skips the pass.
                    validData = true;
                }
                catch (AccessViolationException e)
                {
                    System.Console.WriteLine("Access Violation Exception: " + e.Message);
                    validData = false;
                }

                if (validData)
                {
                    lock (this)
                    {
                        this.latestGraphicData = tmp_graphicData;
                        this.latestPhysicsData = tmp_physicsData;
                        this.latestStaticData = tmp_staticData;

                        // The first live pass starts a file from the static data and writes no
                        // row; each later live pass appends one row.
                        if (tmp_graphicData.status == AC_STATUS.AC_LIVE)
                        {
                            if (this.logFileWriter == null)
                            {
                                this.logFileWriter = new IxriLioCSVFileWriter();
                            }
                                
                            if (!this.logFileWriter.isOpen)
                            {

                                this.logFileWriter.startNewFile(tmp_staticData);
                            }
                            else
                            {
                                this.logFileWriter.writeLine(this.latestStaticData, this.latestGraphicData, this.latestPhysicsData);
                            }
                        } else if (tmp_graphicData.status == AC_STATUS.AC_OFF)
                        {
                            // The writer is created here if needed so that closeFile has an object
                            // to call; any status other than live or off leaves the log as it is.
                            if (this.logFileWriter == null)
                            {
                                this.logFileWriter = new IxriLioCSVFileWriter();
                            }

                            this.logFileWriter.closeFile();
                        }
                    }

                    // The pause follows only a pass that published data; after an access violation
                    // the loop retries at once.
                    System.Threading.Thread.Sleep(50);
                   
                }
            }

            // The buffers are freed only after the loop ends, when no more marshalling reads from
            // them.
            staticHandle.Free();
            graphicsHandle.Free();
            physicsHandle.Free();

            // A session that is still live when the reader stops is closed and compressed too.
            if (this.logFileWriter != null)
            {
                this.logFileWriter.closeFile();
            }
            System.Console.WriteLine("readThread Stopped !");
        }

        public static ACCSharedMemoryReader Instance()
        {

            //  Uses lazy initialization.
            //  Note: this is not thread safe.
            if (_instance == null)
            {
                _instance = new ACCSharedMemoryReader();
            }

            return _instance;
        }
    }
}
