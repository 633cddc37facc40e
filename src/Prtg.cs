/*
 * Builds the XML document the monitor reads. It holds the results added to Results, each with
 * channel, value, unit, mode and decimal mode, then a text. An error flag is fixed when the
 * document is constructed. ToString writes the declaration line and then the element tree, with
 * the error element first when set.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Lordalix.Xml;

public enum UnitType { BytesBandwidth, Count }

public enum ModeType { Difference }

public enum DecimalModeType { Auto }

// one channel's value
public class Result
{
    public readonly string Channel;
    public readonly ulong Value;
    public UnitType Unit;
    public ModeType Mode;
    public DecimalModeType DecimalMode;

    public Result(string channel, ulong value)
    {
        Channel = channel;
        Value = value;
    }
}

// the document the monitor reads: the channels and a text, or an error and its message
public class Prtg
{
    readonly bool error;

    public readonly List<Result> Results = new List<Result>();
    public string Text;

    public Prtg(string text) : this(text, false)
    {
    }

    public Prtg(string text, bool error)
    {
        Text = text;
        this.error = error;
    }

    public override string ToString()
    {
        var prtg = new XElement("prtg");
        // A document with the error flag still lists any results that were added.
        if (error)
            prtg.Add(new XElement("error", 1));
        foreach (Result result in Results)
            prtg.Add(new XElement("result",
                new XElement("channel", result.Channel),
                new XElement("value", result.Value),
                new XElement("unit", result.Unit),
                new XElement("mode", result.Mode),
                new XElement("decimalmode", result.DecimalMode)));
        prtg.Add(new XElement("text", Text));
        // XElement.ToString leaves out the declaration, so it is written as its own line. It reads
        // <?xml version="1.0" encoding="utf-8"?> because standalone is null.
        return string.Format("{0}{1}{2}", new XDeclaration("1.0", "utf-8", null), Environment.NewLine, prtg);
    }
}
