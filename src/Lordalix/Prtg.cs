/*
 * Builds the XML that PRTG reads from a sensor: a prtg root with an optional error flag, one
 * result element per Result, and a text element. Optional Result settings that are left null are
 * left out of the output instead of being written empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Lordalix.Xml
{
    public enum UnitType { BytesBandwidth, BytesDisk, CountPerSecond }

    public enum ModeType { Difference }

    public enum DecimalModeType { Auto }

    public class Result(string channel, long value)
    {
        public string Channel { get; } = channel;
        public long Value { get; } = value;
        public UnitType? Unit { get; set; }
        public ModeType? Mode { get; set; }
        public DecimalModeType? DecimalMode { get; set; }
        public string ValueLookup { get; set; }

        // PRTG shows a Difference channel of unit Count per second.
        public XElement ToXml() => new XElement("result",
            new XElement("channel", Channel),
            new XElement("value", Value),
            element("unit", Unit == UnitType.CountPerSecond ? "Count" : Unit?.ToString()),
            element("mode", Mode?.ToString()),
            element("DecimalMode", DecimalMode?.ToString()),
            element("ValueLookup", ValueLookup));

        /// <summary>
        /// Null and empty strings both give null, and XElement ignores null content, which is how
        /// unset fields disappear from the result.
        /// </summary>
        private static XElement element(string name, string value) => string.IsNullOrEmpty(value) ? null : new XElement(name, value);
    }

    public class Prtg(string text, bool error = false)
    {
        public List<Result> Results { get; } = new List<Result>();

        /// <summary>
        /// For example, new Prtg("Timeout", true) with no results gives
        /// &lt;prtg&gt;&lt;error&gt;1&lt;/error&gt;&lt;text&gt;Timeout&lt;/text&gt;&lt;/prtg&gt;.
        /// </summary>
        public override string ToString() => new XElement("prtg",
            error ? new XElement("error", 1) : null,
            Results.Select(r => r.ToXml()),
            new XElement("text", text)).ToString();
    }
}
