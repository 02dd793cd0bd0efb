// Stand-in for Microsoft SQL Server (see README): a small TDS server answering from a seed file.
// This file: writing TDS tokens (little-endian) and reading RPC parameter values.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Builds a reply's token stream.</summary>
internal sealed class Tds
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private const string ServerName = "SqlServerStandIn";
    private readonly MemoryStream _s = new MemoryStream();

    public byte[] ToArray() => _s.ToArray();
    public Tds U8(int v) { _s.WriteByte((byte)v); return this; }
    public Tds U16(int v) => U8(v).U8(v >> 8);
    public Tds I32(int v) => U16(v).U16(v >> 16);
    public Tds I64(long v) => I32((int)v).I32((int)(v >> 32));
    public Tds Bytes(byte[] b) { _s.Write(b); return this; }
    public Tds BVarChar(string s) => U8(s.Length).Bytes(Encoding.Unicode.GetBytes(s));
    public Tds UsVarChar(string s) => U16(s.Length).Bytes(Encoding.Unicode.GetBytes(s));

    /// <summary>A token with a 2-byte length before its body.</summary>
    public Tds Token(int type, Action<Tds> body)
    {
        var t = new Tds();
        body(t);
        var b = t.ToArray();
        return U8(type).U16(b.Length).Bytes(b);
    }

    public Tds EnvChange(int type, string now, string was) => Token(0xE3, t => t.U8(type).BVarChar(now).BVarChar(was));

    /// <summary>
    /// Every error goes out with state 1, line number 1 and an empty procedure name in this stub,
    /// whereas SQL Server sends the error's own state and line.
    /// </summary>
    public Tds Error(int number, int errorClass, string message) =>
        Token(0xAA, t => t.I32(number).U8(1).U8(errorClass).UsVarChar(message).BVarChar(ServerName).BVarChar("").I32(1));

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); current command SELECT.</summary>
    public Tds Done(int token, int status, long count) => U8(token).U16(status).U16(0xC1).I64(count);

    /// <summary>A statement's answer: ERROR or COLMETADATA and ROWs, then DONE, or for an RPC
    /// DONEINPROC, RETURNSTATUS 0 and DONEPROC.</summary>
    public Tds Result(Result r, bool rpc)
    {
        if (r.Error != 0) return Error(r.Error, 16, r.Message).Done(rpc ? 0xFE : 0xFD, 0x02, 0);
        if (r.Cols.Count > 0)
        {
            U8(0x81).U16(r.Cols.Count);
            foreach (var (name, kind) in r.Cols)
            {
                // Columns are only ever described as nullable int, nvarchar or ntext with one
                // fixed collation, whereas SQL Server describes each column with its own type,
                // nullability and collation.
                I32(0).U16(0x0001); // user type, flags: nullable
                if (kind == 'i') U8(0x26).U8(4);
                else if (kind == 'n') U8(0xE7).U16(8000).Bytes(Collation);
                else U8(0x63).I32(int.MaxValue).Bytes(Collation).U8(0); // NTEXT, no table name parts
                BVarChar(name);
            }
            foreach (var row in r.Rows)
            {
                U8(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (r.Cols[i].Kind == 'i')
                    {
                        if (row[i] == null) U8(0); else U8(4).I32((int)row[i]);
                        continue;
                    }
                    var b = row[i] == null ? null : Encoding.Unicode.GetBytes((string)row[i]);
                    if (r.Cols[i].Kind == 'n')
                    {
                        if (b == null) U16(0xFFFF); else U16(b.Length).Bytes(b);
                    }
                    else if (b == null) U8(0);
                    else U8(16).Bytes(new byte[16]).Bytes(new byte[8]).I32(b.Length).Bytes(b); // text pointer, timestamp
                }
            }
        }
        if (!rpc) return Done(0xFD, 0x10, r.Rows.Count);
        // The return status is always 0 in this stub, while SQL Server sends the value the
        // procedure returned.
        return Done(0xFF, 0x11, r.Rows.Count).U8(0x79).I32(0).Done(0xFE, 0, 0);
    }
}

/// <summary>Reads a message's fields from a position on.</summary>
internal sealed class Reader
{
    private readonly byte[] _d;
    private int _pos;

    public Reader(byte[] d, int pos)
    {
        _d = d;
        _pos = pos;
    }

    public bool More => _pos < _d.Length;
    public int U8() => _d[_pos++];
    public int U16() { _pos += 2; return BitConverter.ToUInt16(_d, _pos - 2); }
    public int I32() { _pos += 4; return BitConverter.ToInt32(_d, _pos - 4); }
    public long I64() { _pos += 8; return BitConverter.ToInt64(_d, _pos - 8); }
    public byte[] Bytes(int n) { _pos += n; return _d[(_pos - n).._pos]; }
    public string Ucs2(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    /// <summary>An RPC parameter's TYPE_INFO and value, as invariant text (null for NULL).</summary>
    public string Value()
    {
        int type = U8();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            {
                U8();
                int n = U8();
                var b = Bytes(n);
                return n switch
                {
                    0 => null,
                    1 => b[0].ToString(),
                    2 => BitConverter.ToInt16(b).ToString(),
                    4 => BitConverter.ToInt32(b).ToString(),
                    _ => BitConverter.ToInt64(b).ToString(),
                };
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                U8();
                U8();
                int scale = U8(), n = U8();
                if (n == 0) return null;
                bool positive = U8() == 1;
                var m = new byte[16];
                Bytes(n - 1).CopyTo(m, 0);
                return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positive, (byte)scale)
                    .ToString(CultureInfo.InvariantCulture);
            }
            case 0x6D: // FLTN
            {
                U8();
                int n = U8();
                var b = Bytes(n);
                return n == 0 ? null : n == 4 ? BitConverter.ToSingle(b).ToString(CultureInfo.InvariantCulture) : BitConverter.ToDouble(b).ToString(CultureInfo.InvariantCulture);
            }
            case 0xE7: // NVARCHAR, NCHAR, VARCHAR, CHAR
            case 0xEF:
            case 0xA7:
            case 0xAF:
            {
                var encoding = type >= 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                int max = U16();
                Bytes(5); // collation
                if (max != 0xFFFF)
                {
                    int n = U16();
                    return n == 0xFFFF ? null : encoding.GetString(Bytes(n));
                }
                if (I64() == -1) return null; // PLP: total length, then chunks up to a zero one
                var all = new MemoryStream();
                for (int n = I32(); n != 0; n = I32()) all.Write(Bytes(n));
                return encoding.GetString(all.ToArray());
            }
            case 0x63: // NTEXT, TEXT
            case 0x23:
            {
                I32();
                Bytes(5);
                int n = I32();
                return n == -1 ? null : (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(Bytes(n));
            }
            default:
                // Any other parameter type is refused here, though SQL Server accepts every type
                // the protocol defines.
                throw new NotSupportedException($"The stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }
}
