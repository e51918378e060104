/*
 * Exposes group-member results to COM clients as a cursor. Load fetches and parses the XML, and
 * later calls page through the <user> elements. Load must run before Count, IsEndOfFile or
 * GetBatch, because _users stays null until it does.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Nordalix.Ladi
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("46A1CA73-73EA-48AB-8DE8-BB0574EAB7A6")]
    public class COMADGroupMembers
    {
        private int _batchSize = 50;

        private XDocument _xmlDocument;
        private XElement[] _users;

        public int BatchSize
        {
            get { return _batchSize; }
            // Values below the floor are raised to it. For example, setting 10 or 25 stores 25,
            // while 40 stays 40.
            set { _batchSize = value > 25 ? value : 25; }
        }
        public int Count { get { return _users.Length; } }
        public int Index { get; private set; }

        public bool IsEndOfFile
        {
            get { return this.Index >= this.Count; }
        }

        public string Xml
        {
            get
            {
                // Before Load this returns an empty users document. After Load it returns the
                // whole parsed document, no matter how many batches have been read.
                return _xmlDocument == null ? "<?xml version=\"1.0\"?><users/>" : _xmlDocument.ToString();
            }
        }

        public string GetBatch()
        {
            XElement batch = new XElement("users");
            int count = 0;
            // The check on Index comes first, so count is not incremented once the users run out.
            // For example, 120 users with BatchSize 50 give batches of 50, 50 and 20, and every
            // call after that returns an empty <users/>.
            while (this.Index < this.Count && count++ < this.BatchSize)
            {
                batch.Add(_users[this.Index++]);
            }
            return batch.ToString();
        }

        /// <summary>
        /// Replaces any earlier results. Every &lt;user&gt; element found at any depth is counted,
        /// and Index starts again at 0.
        /// </summary>
        public void Load(string groups, string attributes)
        {
            COMWrapper wrapper = new COMWrapper();
            _xmlDocument = XDocument.Parse(wrapper.GetActiveDirectoryGroupMembers(groups, attributes));
            _users = _xmlDocument.Descendants("user").ToArray();
            this.Index = 0;
        }
    }
}
