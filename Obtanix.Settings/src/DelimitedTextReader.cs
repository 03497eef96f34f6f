using System;
using System.IO;

namespace Obtanix.Settings
{
    /// <summary>
    /// Reads a text file line by line, each line split on the delimiter.
    /// </summary>
    public class DelimitedTextReader : IDisposable
    {
        private readonly StreamReader _reader;
        private readonly char _delimiter;

        public DelimitedTextReader(string path, char delimiter)
        {
            _reader = new StreamReader(path);
            _delimiter = delimiter;
        }

        /// <summary>
        /// The number of the line last read, counted from 1.
        /// </summary>
        public int CurrentFileLine { get; private set; }

        /// <summary>
        /// The next line's fields, or null at the end of the file.
        /// </summary>
        public string[] GetDelimitedStrings()
        {
            string line = _reader.ReadLine();
            if (line == null)
            {
                return null;
            }

            CurrentFileLine++;
            return line.Split(_delimiter);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
