/*
 * Keeps the list of recordings as an observable collection and saves or loads it as XML. The data
 * lives in a single file, records.xml, in the application's isolated storage. XmlSerializer writes
 * each RecordItem's public read/write properties that are not marked XmlIgnore.
 */
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace FunnyRecorder
{
    public class RecordsCollection : ObservableCollection<RecordItem>
    {
        #region Public methods

        public static RecordsCollection LoadFromStorage()
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isFile.FileExists(@"records.xml"))
                {
                    using (IsolatedStorageFileStream isF = new IsolatedStorageFileStream(@"records.xml", FileMode.Open, isFile))
                    {
                        XmlSerializer xmlS = new XmlSerializer(typeof(RecordsCollection));

                        XmlReader r = XmlReader.Create(isF);

                        RecordsCollection restoredRecords = (RecordsCollection)xmlS.Deserialize(r);

                        return restoredRecords;
                    }
                }
            }

            // Control reaches this line only when records.xml is absent. Callers must handle this
            // exception on a first run, before anything has been saved.
            throw new FileNotFoundException(@"File records.xml does not exist");
        }

        public static void SaveToStorage(RecordsCollection records)
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Create replaces any existing records.xml, so each save overwrites the
                // whole list and leaves no previous entries.
                using (IsolatedStorageFileStream isF = new IsolatedStorageFileStream(@"records.xml", FileMode.Create, isFile))
                {
                    XmlSerializer xmlS = new XmlSerializer(typeof(RecordsCollection));

                    XmlWriter w = XmlWriter.Create(isF);

                    xmlS.Serialize(w, records);
                }
            }
        }

        #endregion
    }
}
