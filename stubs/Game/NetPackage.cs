// Stand-in for the game's ZPackage: a binary buffer (little-endian, strings as 7-bit length + UTF-8) with exact round trips and base64.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(string base64String) : this() { if (!string.IsNullOrEmpty(base64String)) Load(Convert.FromBase64String(base64String)); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(byte[] data, int dataSize) : this() { m_writer.Write(data, 0, dataSize); m_stream.Position = 0; }
    public void Load(byte[] data) { Clear(); if (data != null) m_writer.Write(data); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int GetPos() => (int)m_stream.Position;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public void Write(ZPackage pkg) { byte[] a = pkg.GetArray(); m_writer.Write(a.Length); m_writer.Write(a); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(sbyte data) { m_writer.Write(data); }
    public void Write(char data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(short data) { m_writer.Write(data); }
    public void Write(ushort data) { m_writer.Write(data); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(List<string> list) { m_writer.Write(list.Count); foreach (string s in list) Write(s); }
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); uint id = m_reader.ReadUInt32(); return new ZDOID(user, id); }
    public bool ReadBool() => m_reader.ReadBoolean();
    public char ReadChar() => m_reader.ReadChar();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public short ReadInt16() => m_reader.ReadInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(); return new Vector3(x, y, z); }
    public Quaternion ReadQuaternion() { float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle(); return new Quaternion(x, y, z, w); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public void ReadPackage(ref ZPackage pkg) { pkg.Load(ReadByteArray()); }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("ZPackage byte array length " + n + " exceeds the data"); return m_reader.ReadBytes(n); }
    public byte[] ReadByteArray(int num) => m_reader.ReadBytes(num);
    public List<string> ReadStringList() { int n = m_reader.ReadInt32(); var list = new List<string>(n); for (int i = 0; i < n; i++) list.Add(m_reader.ReadString()); return list; }
    public void ReadStringList(ref List<string> list) { list = ReadStringList(); }
}
