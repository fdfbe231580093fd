using System.Collections.Generic;
using System.Text;

namespace MessageEngine
{
    /// <summary>
    /// One log entry: a tag naming what happened, the source's realm and the messages, exceptions
    /// or ISO messages added to it. Logger writes it out.
    /// </summary>
    public class LogEvent
    {
        private readonly LogSource source;
        private readonly string tag;
        private readonly List<object> payload = new List<object>();

        public LogEvent(LogSource source, string tag)
        {
            this.source = source;
            this.tag = tag;
        }

        public LogEvent(LogSource source, string tag, object msg)
            : this(source, tag)
        {
            addMessage(msg);
        }

        public void addMessage(object msg)
        {
            payload.Add(msg);
        }

        public override string ToString()
        {
            var sb = new StringBuilder("<" + tag);
            string realm = source?.getRealm();
            if (!string.IsNullOrEmpty(realm))
                sb.Append(" realm=\"").Append(realm).Append('"');
            sb.Append('>');
            foreach (object o in payload)
                sb.AppendLine().Append("  ").Append(o);
            return sb.Append("</").Append(tag).Append('>').ToString();
        }
    }
}
