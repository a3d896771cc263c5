/*
 * Holds a computer entry with an id, a name and a Result string fixed at construction;
 * RootComputer wraps a list of these entries under computers.
 */
using System.Runtime.InteropServices.ComTypes;

namespace RecordImporter
{
    public class JAMFComputers
    {

        public JAMFComputers(string result)
        {
            Result = result;
        }
        public int id { get; set; } 
        public string name { get; set; } 

        public string Result { get; }
    }

    public class RootComputer
    {
        public System.Collections.Generic.List<JAMFComputers> computers { get; set; }
    }
}
