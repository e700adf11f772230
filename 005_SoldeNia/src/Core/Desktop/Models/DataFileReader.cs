/*
 * Reads a delimited text file line by line, hands each raw line to every configured parser, and
 * yields each result as a date with its list of fields while raising Parsed for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.VisualBasic.FileIO;
using SymeBex.Interfaces;

namespace SoldeNia.Core.Desktop.Models
{
    public class DataFileReader
    {
        private readonly IEnumerable<IParser> parsers;

        public DataFileReader(params IParser[] parsers) : this((IEnumerable<IParser>)parsers)
        {
        }

        public DataFileReader(IEnumerable<IParser> parsers)
        {
            this.parsers = parsers;
        }

        public event EventHandler<IEnumerable<FileInfo>> FilesChanged;


        public event EventHandler<object> Parsed;

        /// <summary>
        /// As an iterator, this method checks and opens the file only when enumeration starts, not
        /// when Read is called; a null or missing file then throws ArgumentException.
        /// </summary>
        public IEnumerable<(DateTime date, IList<string> parsed)> Read(FileInfo file)
        {
            if (!file?.Exists ?? true)
            {
                throw new ArgumentException($"Cannot read data from: {file}");
            }

            using (TextFieldParser parser = new TextFieldParser(file.FullName)
                   {
                       TextFieldType = FieldType.Delimited
                   })
            {
                while (!parser.EndOfData)
                {
                    // ReadLine returns the whole line as text, not split into fields.
                    var data = parser.ReadLine();
                    // Each line yields one result per parser: two parsers and three lines give six
                    // results.
                    foreach (IParser d in parsers)
                    {
                        object parsed = d.Parse(data);
                        // A result that is not a (DateTime, IList<string>) pair fails this cast.
                        // Parsed runs only when the caller asks for the next item.
                        yield return ((DateTime, IList<string>))parsed;
                        Parsed?.Invoke(this, parsed);
                    }
                }
            }
        }
    }
}
