/*
 * Each public member forwards to exactly one native function, passing the native pointer made in
 * the constructor and the image's session ID. SaveImage is the only member that also passes the
 * sample ID. No member checks the image for null, so a null from OpenImage must be handled before
 * any other call. The finalizer runs Dispose with false.
 */
using System;
using static ArcadiaNative;

/// <summary>
/// The members of the wrapper that call into the native Arcadia library, one call each.
/// </summary>
public partial class ManagedArcadiaWrapper
{
   unsafe public ManagedArcadiaWrapper() {
      m_arcadiaWrapper = createManagedArcadiaWrapper();
   }

   ~ManagedArcadiaWrapper() {
      Dispose(false);
   }

   /// <summary>
   /// Null when the file is not an image that Arcadia can open.
   /// </summary>
   unsafe public ManagedImageData OpenImage(string path) {
      uint sampleID;
      long sessionID;
      // The two out values mean something only when the native call succeeds. They are then packed
      // into the image object that every later call reads.
      return openImage(m_arcadiaWrapper, path, out sampleID, out sessionID) ? new ManagedImageData(sampleID, sessionID) : null;
   }

   unsafe public void SaveImage(ManagedImageData image, string path) {
      saveImage(m_arcadiaWrapper, image.SessionID, image.SampleID, path);
   }

   unsafe public void SetChannelColor(ManagedImageData image, uint color, int channel) {
      setChannelColor(m_arcadiaWrapper, image.SessionID, color, channel);
   }

   unsafe public void SetBrightness(ManagedImageData image, double brightness, int channel) {
      setBrightness(m_arcadiaWrapper, image.SessionID, brightness, channel);
   }

   unsafe public void SetImageSetting(ManagedImageData image, ManagedImageSetting setting) {
      // The setting's fields are passed in the native order: black, white, gamma, channel,
      // proportional.
      setImageSetting(m_arcadiaWrapper, image.SessionID, setting.Black, setting.White, setting.Gamma, setting.Channel, setting.Proportional);
   }

   unsafe public void SetAutoContrast(ManagedImageData image, int channel, bool autoContrast) {
      setAutoContrast(m_arcadiaWrapper, image.SessionID, channel, autoContrast);
   }

   unsafe public void UpdateAllChannelStatus(ManagedImageData image, int[] channels) {
      updateAllChannelStatus(m_arcadiaWrapper, image.SessionID, channels);
   }

   unsafe public string GetImageMetaData(ManagedImageData image) {
      return getImageMetaData(m_arcadiaWrapper, image.SessionID);
   }

   unsafe public int GetTimePointCount(ManagedImageData image) {
      return getTimePointCount(m_arcadiaWrapper, image.SessionID);
   }

   unsafe public DateTime GetTimePoint(ManagedImageData image, int index) {
      // The native value is taken as ticks. The resulting DateTime has an unspecified Kind, and
      // the constructor throws for ticks outside its range.
      return new DateTime(getTimePoint(m_arcadiaWrapper, image.SessionID, index));
   }

   unsafe public int GetChannelCount(ManagedImageData image) {
      return getChannelCount(m_arcadiaWrapper, image.SessionID);
   }

   unsafe public uint GetChannelColor(ManagedImageData image, int channel) {
      return getChannelColor(m_arcadiaWrapper, image.SessionID, channel);
   }
}
