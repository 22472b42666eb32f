// Stand-in for the native Arcadia imaging library, which can't be had. ManagedArcadiaWrapper calls
// these functions directly, as C++/CLI calls native code, through an unmanaged ArcadiaWrapper*.
// Images are read and written with System.Drawing: channels 0, 1 and 2 are the file's red, green
// and blue planes, and time points are the file's frames (the pages of a TIFF).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The native object: only a handle to the state that the functions below keep for it.
/// </summary>
public struct ArcadiaWrapper
{
   public int Handle;
}

public static unsafe class ArcadiaNative
{
   private const int ChannelCount = 3;
   private const int DateTimeTag = 0x0132;

   private class Channel
   {
      public bool On = true;
      public uint Color;
      public float Black = 0, White = 255, Gamma = 1;
      public bool Proportional;
      public double Brightness = 1;
      public bool AutoContrast;
   }

   private class Session
   {
      public string Path;
      public Channel[] Channels;
   }

   private static readonly Dictionary<int, Dictionary<long, Session>> sessions = new Dictionary<int, Dictionary<long, Session>>();
   private static int lastHandle;
   private static long lastSession;

   public static ArcadiaWrapper* createManagedArcadiaWrapper() {
      var wrapper = (ArcadiaWrapper*)Marshal.AllocHGlobal(sizeof(ArcadiaWrapper));
      lock (sessions) {
         wrapper->Handle = ++lastHandle;
      }
      return wrapper;
   }

   /// <summary>
   /// Sets up the session table: images can be opened only after this.
   /// </summary>
   public static bool prepareManagedArcadiaWrapper(ArcadiaWrapper* wrapper) {
      lock (sessions) {
         sessions[wrapper->Handle] = new Dictionary<long, Session>();
      }
      return true;
   }

   public static bool destroyManagedArcadiaWrapper(ArcadiaWrapper* wrapper) {
      if (wrapper == null)
         return false;
      lock (sessions) {
         return sessions.Remove(wrapper->Handle);
      }
   }

   public static void delete(ArcadiaWrapper* wrapper) {
      Marshal.FreeHGlobal((IntPtr)wrapper);
   }

   /// <summary>
   /// False when the file is not an image that can be read.
   /// </summary>
   public static bool openImage(ArcadiaWrapper* wrapper, string path, out uint sampleID, out long sessionID) {
      sampleID = 0;
      sessionID = 0;
      try {
         using (Image.FromFile(path)) { }
      }
      catch (Exception ex) when (ex is OutOfMemoryException || ex is ArgumentException || ex is FileNotFoundException) {
         return false;
      }
      var channels = new Channel[ChannelCount];
      for (int c = 0; c < ChannelCount; c++)
         channels[c] = new Channel { Color = 0xFFu << (8 * (c + 1)) | 0xFF };
      lock (sessions) {
         sessionID = ++lastSession;
         sessions[wrapper->Handle].Add(sessionID, new Session { Path = path, Channels = channels });
      }
      return true;
   }

   public static void setChannelColor(ArcadiaWrapper* wrapper, long sessionID, uint color, int channel) {
      Find(wrapper, sessionID, channel).Color = color;
   }

   public static void setBrightness(ArcadiaWrapper* wrapper, long sessionID, double brightness, int channel) {
      Find(wrapper, sessionID, channel).Brightness = brightness;
   }

   public static void setImageSetting(ArcadiaWrapper* wrapper, long sessionID, float black, float white, float gamma, int channel, bool proportional) {
      var found = Find(wrapper, sessionID, channel);
      found.Black = black;
      found.White = white;
      found.Gamma = gamma;
      found.Proportional = proportional;
   }

   public static void setAutoContrast(ArcadiaWrapper* wrapper, long sessionID, int channel, bool autoContrast) {
      Find(wrapper, sessionID, channel).AutoContrast = autoContrast;
   }

   /// <summary>
   /// Turns on the listed channels and turns off the others.
   /// </summary>
   public static void updateAllChannelStatus(ArcadiaWrapper* wrapper, long sessionID, int[] channels) {
      var session = Find(wrapper, sessionID);
      for (int c = 0; c < ChannelCount; c++)
         session.Channels[c].On = channels.Contains(c);
   }

   /// <summary>
   /// Renders every channel that is on, of the frame sampleID, in the format of the path's
   /// extension.
   /// </summary>
   public static void saveImage(ArcadiaWrapper* wrapper, long sessionID, uint sampleID, string path) {
      var session = Find(wrapper, sessionID);
      ImageFormat format;
      switch (Path.GetExtension(path).ToLowerInvariant()) {
         case ".jpg": case ".jpeg": format = ImageFormat.Jpeg; break;
         case ".bmp": format = ImageFormat.Bmp; break;
         case ".tif": case ".tiff": format = ImageFormat.Tiff; break;
         default: throw new ArgumentException("Unsupported output format: " + path);
      }
      using (var image = Image.FromFile(session.Path)) {
         SelectFrame(image, (int)sampleID);
         using (var source = new Bitmap(image))
         using (var output = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb)) {
            int width = source.Width, height = source.Height;
            var rect = new Rectangle(0, 0, width, height);
            var sourceData = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new byte[sourceData.Stride * height];
            Marshal.Copy(sourceData.Scan0, pixels, 0, pixels.Length);
            source.UnlockBits(sourceData);

            var sums = new double[width * height * 3];
            for (int c = 0; c < ChannelCount; c++) {
               var channel = session.Channels[c];
               if (!channel.On)
                  continue;
               // Pixels are stored as blue, green, red, alpha: the red plane is at offset 2.
               var plane = new byte[width * height];
               for (int y = 0; y < height; y++)
                  for (int x = 0; x < width; x++)
                     plane[y * width + x] = pixels[y * sourceData.Stride + x * 4 + 2 - c];
               double black = channel.Black, white = channel.White;
               if (channel.AutoContrast) {
                  black = plane.Min();
                  white = plane.Max();
               }
               else if (channel.Proportional) {
                  black = black * 255 / 100;
                  white = white * 255 / 100;
               }
               double[] rgb = { (byte)(channel.Color >> 8), (byte)(channel.Color >> 16), (byte)(channel.Color >> 24) };
               for (int i = 0; i < plane.Length; i++) {
                  double v = white > black ? (plane[i] - black) / (white - black) : (plane[i] >= white ? 1 : 0);
                  v = Math.Pow(Math.Min(1, Math.Max(0, v)), 1 / channel.Gamma) * channel.Brightness;
                  for (int k = 0; k < 3; k++)
                     sums[i * 3 + k] += v * rgb[k];
               }
            }

            var outputData = output.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var rendered = new byte[outputData.Stride * height];
            for (int y = 0; y < height; y++)
               for (int x = 0; x < width; x++)
                  for (int k = 0; k < 3; k++)
                     rendered[y * outputData.Stride + x * 3 + 2 - k] = (byte)Math.Min(255, Math.Round(sums[(y * width + x) * 3 + k]));
            Marshal.Copy(rendered, 0, outputData.Scan0, rendered.Length);
            output.UnlockBits(outputData);
            output.Save(path, format);
         }
      }
   }

   /// <summary>
   /// One "Name=Value" a line.
   /// </summary>
   public static string getImageMetaData(ArcadiaWrapper* wrapper, long sessionID) {
      var session = Find(wrapper, sessionID);
      var text = new StringBuilder();
      using (var image = Image.FromFile(session.Path)) {
         text.AppendLine("Width=" + image.Width);
         text.AppendLine("Height=" + image.Height);
         text.AppendLine("Channels=" + ChannelCount);
         text.AppendLine("TimePoints=" + FrameCount(image));
         text.AppendLine("BitDepth=" + Image.GetPixelFormatSize(image.PixelFormat));
         if ((image.Flags & (int)ImageFlags.HasRealDpi) != 0 && image.HorizontalResolution > 0)
            text.AppendLine("PixelSize=" + (25400 / image.HorizontalResolution).ToString(CultureInfo.InvariantCulture));
      }
      return text.ToString();
   }

   public static int getTimePointCount(ArcadiaWrapper* wrapper, long sessionID) {
      using (var image = Image.FromFile(Find(wrapper, sessionID).Path))
         return FrameCount(image);
   }

   /// <summary>
   /// The frame's DateTime property, or else the file's last write time, as ticks.
   /// </summary>
   public static long getTimePoint(ArcadiaWrapper* wrapper, long sessionID, int index) {
      var path = Find(wrapper, sessionID).Path;
      using (var image = Image.FromFile(path)) {
         SelectFrame(image, index);
         DateTime stamp;
         if (image.PropertyIdList.Contains(DateTimeTag)
             && DateTime.TryParseExact(Encoding.ASCII.GetString(image.GetPropertyItem(DateTimeTag).Value).TrimEnd('\0'),
                                       "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp))
            return stamp.Ticks;
         return File.GetLastWriteTime(path).Ticks;
      }
   }

   public static int getChannelCount(ArcadiaWrapper* wrapper, long sessionID) {
      return Find(wrapper, sessionID).Channels.Length;
   }

   public static uint getChannelColor(ArcadiaWrapper* wrapper, long sessionID, int channel) {
      return Find(wrapper, sessionID, channel).Color;
   }

   private static Session Find(ArcadiaWrapper* wrapper, long sessionID) {
      lock (sessions) {
         return sessions[wrapper->Handle][sessionID];
      }
   }

   private static Channel Find(ArcadiaWrapper* wrapper, long sessionID, int channel) {
      return Find(wrapper, sessionID).Channels[channel];
   }

   private static int FrameCount(Image image) {
      return image.FrameDimensionsList.Length == 0 ? 1 : image.GetFrameCount(new FrameDimension(image.FrameDimensionsList[0]));
   }

   private static void SelectFrame(Image image, int index) {
      if (image.FrameDimensionsList.Length > 0)
         image.SelectActiveFrame(new FrameDimension(image.FrameDimensionsList[0]), index);
   }
}
