/*
 * Implements IDWGReader without parsing anything: ReadFile returns a new, empty LcDocument that
 * holds only the given path.
 */
namespace AlbeDor.Core
{
    class PesudoDWGReader : IDWGReader
    {
        public LcDocument ReadFile(string filePath, bool isShowDialogTip = true)
        {
            LcDocument doc = new LcDocument() { FilePath = filePath };

            return doc;
        }
    }
}
