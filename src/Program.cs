using System;

namespace MimeNix
{
    static class Program
    {
        /// <summary>
        /// Starts the reader, which logs while the game is live, and stops it when a line is read
        /// from the console.
        /// </summary>
        static void Main()
        {
            ACCSharedMemoryReader reader = ACCSharedMemoryReader.Instance();
            Console.ReadLine();
            reader.stopReader();
        }
    }
}
