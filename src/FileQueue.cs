using System.Collections;

namespace SWModules
{
    /// <summary>
    /// First in, first out. Dequeue on an empty queue gives an empty record.
    /// </summary>
    public class FileQueue
    {
        private readonly Queue records = new Queue();

        public void Enqueue(QRecord record)
        {
            records.Enqueue(record);
        }

        public QRecord Dequeue()
        {
            if (records.Count == 0) return new QRecord();
            return (QRecord) records.Dequeue();
        }
    }
}
