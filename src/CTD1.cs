/*
 * Defines the single CTD1 instrument object, an SBE41CTD set up on COM1 at 9600 baud, no parity, 8
 * data bits and one stop bit.
 */
namespace HWModules
{
  using System.IO.Ports;
  using Microsoft.SPOT;
  using Microsoft.SPOT.IO;
  using GHI.IO.Storage;
  using Microsoft.SPOT.Hardware;

  using SWModules;

  public sealed class CTD1 : SBE41CTD
  {
    private static CTD1 instance;

    private CTD1() : 
      base ("CTD1",
            "COM1",
            9600,
            Parity.None,
            8,
            StopBits.One,
            5000, // wakeupTimeout
            20,   // maxChars
            false,
            0
            )	
    {
    }

    public static CTD1 Instance
    {
      get{
        // Created on the first read of Instance; every later read returns that same object.
        if (instance == null) {
            instance = new CTD1(); 
        }
        return instance;
      }
    }
  }
}
