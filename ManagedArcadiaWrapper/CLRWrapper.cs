/*
 * Holds image display settings and sample/session identifiers as plain data, and wraps a native
 * ArcadiaWrapper pointer behind IDisposable. Prepare and Destroy pass that pointer to native
 * functions. Dispose reaches Destroy through ShowDestruction, which skips it once the pointer is
 * null, so a second Dispose only logs.
 */
using System;
using System.Runtime.InteropServices;
using static ArcadiaNative;

public class ManagedImageSetting
{
   /// <summary>
   /// Proportional defaults to false in this overload.
   /// </summary>
   public ManagedImageSetting(float black, float white, float gamma, int channel) {
      Black = black;
      White = white;
      Gamma = gamma;
      Channel = channel;
      Proportional = false;
   }
   /// <summary>
   /// The U1 attribute marshals the flag as a single byte.
   /// </summary>
   public ManagedImageSetting(float black, float white, float gamma, int channel,
                              [MarshalAs(UnmanagedType.U1)] bool proportional) {
      Black = black;
      White = white;
      Gamma = gamma;
      Channel = channel;
      Proportional = proportional;
   }
   public float Black;
   public float White;
   public float Gamma;
   public int Channel;
   public bool Proportional;
}

public class ManagedImageData
{
   public ManagedImageData(uint sampleID, long sessionID) {
      SampleID = sampleID;
      SessionID = sessionID;
   }
   public uint SampleID;
   public long SessionID;
}

public partial class ManagedArcadiaWrapper : IDisposable
{
   unsafe private void ShowDestruction() {
      if (m_arcadiaWrapper != null) {
         Destroy();
      }
      Console.WriteLine("Destructing ManagedFoo");
   }

   [return: MarshalAs(UnmanagedType.U1)]
   unsafe public bool Destroy() {
      bool ret = destroyManagedArcadiaWrapper(m_arcadiaWrapper);
      if (m_arcadiaWrapper != null)
         delete(m_arcadiaWrapper);
      // Clearing the pointer makes later ShowDestruction calls skip Destroy.
      m_arcadiaWrapper = null;
      return ret;
   }

   [return: MarshalAs(UnmanagedType.U1)]
   unsafe public bool Prepare() {
      return prepareManagedArcadiaWrapper(m_arcadiaWrapper);
   }

#region IDisposable Members
   protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
   {
      // Both branches take the same path, so the release runs whether or not disposing is true.
      if (disposing) 
      {
         ShowDestruction();
      }
      else
      {
         ShowDestruction();
      }
   }

   public void Dispose() 
   {
      Dispose(true);
      // Tells the runtime not to finalize this object after the explicit release.
      GC.SuppressFinalize(this);
   }
#endregion
    unsafe private ArcadiaWrapper* m_arcadiaWrapper;

}
