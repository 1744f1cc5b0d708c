/*
 * Configuration collection of recent-document entries, keyed by Path. Remove finds an entry by its
 * path, while the indexer and RemoveAt work by position. AddRecentFile removes a path before
 * adding it again, so reopening a file moves its entry to the newest place.
 */
using System.Configuration;

namespace ECHostApp
{
    /// <summary>
    /// The document list of the general settings, keyed by the document's path.
    /// </summary>
    public class ZENTERIODocElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ZENTERIODocElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ZENTERIODocElement)element).Path;
        }

        public ZENTERIODocElement this[int index]
        {
            get { return (ZENTERIODocElement)BaseGet(index); }
        }

        public void Add(ZENTERIODocElement element)
        {
            BaseAdd(element);
        }

        public void Remove(string path)
        {
            BaseRemove(path);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Clear()
        {
            BaseClear();
        }
    }
}
