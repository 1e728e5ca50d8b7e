// Part of the MANTRA and Morpho device stand-ins (the Morpho project links this file): the finger a stand-in
// device "scans", a binary PGM file (P5, 8-bit grey), and what the device computes from its pixels: a contrast
// quality (0-100) and an ISO 19794-2 minutiae record (one minutia at the darkest pixel of each 4x4 grid cell with contrast).
using System;
using System.IO;
using System.Text;

internal class FingerImage
{
    public int Width, Height, Quality;
    public byte[] Pixels, Iso;

    public FingerImage(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        string[] t = new string[4];
        int p = 0;
        for (int i = 0; i < 4; i++)
        {
            while (b[p] <= ' ') p++;
            int s = p;
            while (b[p] > ' ') p++;
            t[i] = Encoding.ASCII.GetString(b, s, p - s);
        }
        if (t[0] != "P5") throw new InvalidDataException("Not a binary PGM image");
        Width = int.Parse(t[1]);
        Height = int.Parse(t[2]);
        Pixels = new byte[Width * Height];
        Array.Copy(b, p + 1, Pixels, 0, Pixels.Length);
        MemoryStream m = new MemoryStream();
        int cw = Width / 4, ch = Height / 4, n = 0, total = 0;
        for (int c = 0; c < 16; c++)
        {
            int min = 255, max = 0, sum = 0, at = 0;
            for (int y = c / 4 * ch; y < (c / 4 + 1) * ch; y++)
                for (int x = c % 4 * cw; x < (c % 4 + 1) * cw; x++)
                {
                    int v = Pixels[y * Width + x];
                    sum += v;
                    if (v < min) { min = v; at = y * Width + x; }
                    if (v > max) max = v;
                }
            total += max - min;
            if (max - min < 16) continue;
            n++;
            int mx = at % Width | ((sum & 1) + 1) << 14, my = at / Width;
            m.Write(new byte[] { (byte)(mx >> 8), (byte)mx, (byte)(my >> 8), (byte)my, (byte)sum, (byte)((max - min) * 100 / 255) }, 0, 6);
        }
        Quality = total * 100 / (16 * 255);
        int len = 30 + 6 * n;
        Iso = new byte[len];
        new byte[] { 70, 77, 82, 0, 32, 50, 48, 0, 0, 0, (byte)(len >> 8), (byte)len, 0, 0, (byte)(Width >> 8), (byte)Width, (byte)(Height >> 8), (byte)Height, 0, 197, 0, 197, 1, 0, 0, 0, (byte)Quality, (byte)n }.CopyTo(Iso, 0);
        m.ToArray().CopyTo(Iso, 28);
    }
}
