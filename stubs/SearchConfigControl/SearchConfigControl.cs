// Stand-in for the maker's VCA configuration editor control: shows the camera image and lets the user
// edit the rules (number, type, name) of a VCA config in the layout of stubs/README.md. Primitives of
// a loaded rule are kept as they are; a new rule has none.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

public class SearchConfigControl : UserControl
{
    readonly PictureBox _image = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
    readonly DataGridView _rules = new DataGridView { Dock = DockStyle.Bottom, Height = 140, AllowUserToAddRows = true };
    readonly Dictionary<byte, byte[]> _primitives = new Dictionary<byte, byte[]>();
    byte[] _loaded = new byte[0];
    byte[] _firstBlock = new byte[0];
    bool _valid;

    /// <param name="style">vca_style_light or vca_style_dark</param>
    /// <param name="xmlName">the style's settings file (not read by the stand-in)</param>
    public SearchConfigControl(string style, string xmlName)
    {
        BackColor = style == "vca_style_dark" ? Color.FromArgb(40, 40, 40) : Color.White;
        _rules.Columns.Add("Number", "Rule");
        _rules.Columns.Add("Type", "Type");
        _rules.Columns.Add("Name", "Name");
        Controls.Add(_image);
        Controls.Add(_rules);
    }

    public void AddImageToVCA(Bitmap image) => _image.Image = image;

    /// <summary>Loads a VCA config; one that isn't valid gives an empty rule list.</summary>
    public void CreateVCAConfig(byte[] config)
    {
        _loaded = config ?? new byte[0];
        _rules.Rows.Clear();
        _primitives.Clear();
        _valid = false;
        try
        {
            var reader = new BinaryReader(new MemoryStream(_loaded));
            reader.ReadBytes(6);
            _firstBlock = reader.ReadBytes(U16(reader));
            reader.ReadBytes(2);
            U16(reader);
            reader.ReadByte();
            int count = reader.ReadByte();
            for (int r = 0; r < count; r++)
            {
                byte number = reader.ReadByte(), type = reader.ReadByte();
                string name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));
                var primitives = new MemoryStream();
                int primitiveCount = reader.ReadByte();
                primitives.WriteByte((byte)primitiveCount);
                for (int p = 0; p < primitiveCount; p++)
                {
                    primitives.Write(reader.ReadBytes(2), 0, 2);
                    int nameLength = reader.ReadByte();
                    primitives.WriteByte((byte)nameLength);
                    primitives.Write(reader.ReadBytes(nameLength), 0, nameLength);
                    int points = reader.ReadByte();
                    primitives.WriteByte((byte)points);
                    primitives.Write(reader.ReadBytes(points * 4), 0, points * 4);
                }
                _primitives[number] = primitives.ToArray();
                _rules.Rows.Add(number, type, name);
            }
            _valid = true;
        }
        catch (EndOfStreamException)
        {
            _rules.Rows.Clear();
            _primitives.Clear();
        }
    }

    /// <summary>The edited config; an invalid config left without rules comes back as it was loaded.</summary>
    public void RetrieveVCAConfig(ref byte[] config)
    {
        var rows = _rules.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).ToList();
        if (!_valid && rows.Count == 0)
        {
            config = _loaded;
            return;
        }
        var rules = new MemoryStream();
        rules.WriteByte((byte)rows.Count);
        foreach (var row in rows)
        {
            byte number = Convert.ToByte(row.Cells[0].Value), type = Convert.ToByte(row.Cells[1].Value ?? 0);
            byte[] name = Encoding.UTF8.GetBytes(Convert.ToString(row.Cells[2].Value) ?? "");
            rules.WriteByte(number);
            rules.WriteByte(type);
            rules.WriteByte((byte)name.Length);
            rules.Write(name, 0, name.Length);
            byte[] primitives = _primitives.TryGetValue(number, out var kept) ? kept : new byte[] { 0 };
            rules.Write(primitives, 0, primitives.Length);
        }
        var result = new MemoryStream();
        result.Write(new byte[] { (byte)'V', (byte)'C', (byte)'A', 1, 0, 0 }, 0, 6);
        WriteU16(result, _firstBlock.Length);
        result.Write(_firstBlock, 0, _firstBlock.Length);
        result.Write(new byte[] { 0, 1 }, 0, 2);
        WriteU16(result, (int)rules.Length + 1);
        result.WriteByte(1);
        rules.WriteTo(result);
        config = result.ToArray();
    }

    static int U16(BinaryReader reader) => reader.ReadByte() << 8 | reader.ReadByte();

    static void WriteU16(Stream stream, int value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }
}
