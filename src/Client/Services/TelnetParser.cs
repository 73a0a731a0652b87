/*
 * Splits a raw telnet byte stream into plain text, automatic negotiation replies and GMCP
 * messages, using a byte-by-byte state machine. Parse accepts arbitrary chunks because the state,
 * the pending command, the subnegotiation buffer and the UTF-8 decoder all persist between calls.
 * A command or multibyte character split across two reads is therefore still handled. Each call
 * returns the text decoded so far, the replies to send, any completed GMCP messages, and whether
 * GMCP became enabled during that call. EncodeGmcp builds outgoing GMCP frames.
 */
using System.Text;

namespace Frontier.Client.Services;

/// <summary>
/// Text excludes all telnet commands, and Responses are byte arrays ready to send. GmcpEnabledNow
/// is true only for the call in which GMCP first became enabled.
/// </summary>
public sealed record TelnetParseResult(
    string Text,
    IReadOnlyList<byte[]> Responses,
    IReadOnlyList<GmcpMessage> GmcpMessages,
    bool GmcpEnabledNow);

public sealed record GmcpMessage(string Package, string Payload);

public sealed class TelnetParser
{
    public const byte GmcpOption = 201;

    /// <summary>
    /// Standard telnet command bytes: IAC introduces every command, and SB and SE bracket a
    /// subnegotiation.
    /// </summary>
    private const byte Iac = 255;
    private const byte Will = 251;
    private const byte Wont = 252;
    private const byte Do = 253;
    private const byte Dont = 254;
    private const byte Subnegotiation = 250;
    private const byte SubnegotiationEnd = 240;
    private const byte Echo = 1;
    private const byte SuppressGoAhead = 3;

    /// <summary>
    /// Because decoding uses flush false, this decoder holds an incomplete multibyte sequence at
    /// the end of one chunk until the next call.
    /// </summary>
    private readonly Decoder _textDecoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Collects a subnegotiation payload, which may span several Parse calls until SE arrives.
    /// </summary>
    private readonly List<byte> _subnegotiationBytes = new();

    /// <summary>
    /// Data is normal text and Iac follows a 255 byte. Negotiation waits for the option after
    /// WILL/WONT/DO/DONT, and SubnegotiationOption waits for the option after SB.
    /// SubnegotiationData collects the payload, and SubnegotiationIac follows a 255 byte inside
    /// that payload.
    /// </summary>
    private enum ParserState
    {
        Data,
        Iac,
        Negotiation,
        SubnegotiationOption,
        SubnegotiationData,
        SubnegotiationIac
    }

    private ParserState _state = ParserState.Data;
    private byte _negotiationCommand;
    private byte _subnegotiationOption;
    /// <summary>
    /// Set once and never cleared, so gmcpEnabledNow is reported only the first time.
    /// </summary>
    private bool _gmcpEnabled;

    public TelnetParseResult Parse(ReadOnlySpan<byte> bytes)
    {
        // Sized to the input length, since the text can never be longer than the input.
        var textBytes = new List<byte>(bytes.Length);
        var responses = new List<byte[]>();
        var gmcpMessages = new List<GmcpMessage>();
        var gmcpEnabledNow = false;

        foreach (var current in bytes)
        {
            switch (_state)
            {
                case ParserState.Data:
                    if (current == Iac)
                    {
                        _state = ParserState.Iac;
                    }
                    else
                    {
                        textBytes.Add(current);
                    }
                    break;

                case ParserState.Iac:
                    switch (current)
                    {
                        // IAC IAC is an escaped literal 255 byte in the text.
                        case Iac:
                            textBytes.Add(Iac);
                            _state = ParserState.Data;
                            break;
                        case Will or Wont or Do or Dont:
                            _negotiationCommand = current;
                            _state = ParserState.Negotiation;
                            break;
                        case Subnegotiation:
                            _state = ParserState.SubnegotiationOption;
                            break;
                        // Other two-byte commands are dropped without output.
                        default:
                            _state = ParserState.Data;
                            break;
                    }
                    break;

                // Bytes 255 251 201 (IAC WILL GMCP) produce the reply 255 253 201 and set
                // gmcpEnabledNow.
                case ParserState.Negotiation:
                    var response = BuildNegotiationResponse(_negotiationCommand, current);
                    if (response is not null)
                    {
                        responses.Add(response);
                    }

                    // WONT or DONT for GMCP does not clear the flag.
                    if (current == GmcpOption && (_negotiationCommand is Will or Do) && !_gmcpEnabled)
                    {
                        _gmcpEnabled = true;
                        gmcpEnabledNow = true;
                    }

                    _state = ParserState.Data;
                    break;

                case ParserState.SubnegotiationOption:
                    _subnegotiationOption = current;
                    _subnegotiationBytes.Clear();
                    _state = ParserState.SubnegotiationData;
                    break;

                case ParserState.SubnegotiationData:
                    if (current == Iac)
                    {
                        _state = ParserState.SubnegotiationIac;
                    }
                    else
                    {
                        _subnegotiationBytes.Add(current);
                    }
                    break;

                // IAC SE ends the payload, and IAC IAC stores one literal 255. Any other byte
                // after IAC inside a payload is dropped and collection continues.
                case ParserState.SubnegotiationIac:
                    if (current == SubnegotiationEnd)
                    {
                        // Subnegotiations for options other than GMCP are consumed and discarded.
                        if (_subnegotiationOption == GmcpOption)
                        {
                            gmcpMessages.Add(ParseGmcp(_subnegotiationBytes));
                        }

                        _subnegotiationBytes.Clear();
                        _state = ParserState.Data;
                    }
                    else if (current == Iac)
                    {
                        _subnegotiationBytes.Add(Iac);
                        _state = ParserState.SubnegotiationData;
                    }
                    else
                    {
                        _state = ParserState.SubnegotiationData;
                    }
                    break;
            }
        }

        return new TelnetParseResult(DecodeText(textBytes), responses, gmcpMessages, gmcpEnabledNow);
    }

    /// <summary>
    /// The frame is IAC SB 201, then the payload, then IAC SE. A blank or whitespace payload sends
    /// the package name alone; "Core.Ping" gives 9 + 5 = 14 bytes.
    /// </summary>
    public static byte[] EncodeGmcp(string package, string payload = "")
    {
        var payloadBytes = Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(payload)
            ? package
            : package + " " + payload);

        var bytes = new byte[payloadBytes.Length + 5];
        bytes[0] = Iac;
        bytes[1] = Subnegotiation;
        bytes[2] = GmcpOption;
        payloadBytes.CopyTo(bytes, 3);
        bytes[^2] = Iac;
        bytes[^1] = SubnegotiationEnd;
        return bytes;
    }

    /// <summary>
    /// When the server offers ECHO, SGA or GMCP (WILL), the answer is DO; any other offer gets
    /// DONT. When the server asks for SGA or GMCP (DO), the answer is WILL; any other request,
    /// including ECHO, gets WONT. WONT and DONT get no reply.
    /// </summary>
    private static byte[]? BuildNegotiationResponse(byte command, byte option)
    {
        return command switch
        {
            Will => option switch
            {
                Echo or SuppressGoAhead or GmcpOption => new[] { Iac, Do, option },
                _ => new[] { Iac, Dont, option }
            },
            Do => option switch
            {
                SuppressGoAhead or GmcpOption => new[] { Iac, Will, option },
                _ => new[] { Iac, Wont, option }
            },
            _ => null
        };
    }

    /// <summary>
    /// An empty list returns at once without touching the decoder, so any partial sequence held
    /// from an earlier chunk stays pending.
    /// </summary>
    private string DecodeText(List<byte> bytes)
    {
        if (bytes.Count == 0)
        {
            return string.Empty;
        }

        var data = bytes.ToArray();
        var chars = new char[_textDecoder.GetCharCount(data, 0, data.Length, false)];
        _textDecoder.GetChars(data, 0, data.Length, chars, 0, false);
        return new string(chars);
    }

    /// <summary>
    /// Splits at the first space into package and payload; "Char.Vitals {\"hp\":5}" gives
    /// "Char.Vitals" and "{\"hp\":5}". With no space, the payload is empty.
    /// </summary>
    private static GmcpMessage ParseGmcp(List<byte> bytes)
    {
        var packageAndPayload = Encoding.UTF8.GetString(bytes.ToArray());
        var separator = packageAndPayload.IndexOf(' ');
        if (separator >= 0)
        {
            return new GmcpMessage(
                packageAndPayload[..separator],
                packageAndPayload[(separator + 1)..]);
        }

        return new GmcpMessage(packageAndPayload, string.Empty);
    }
}
