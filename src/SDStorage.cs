/*
 * Holds one shared object which, on the first read of Instance, gets the MotherBoard instance and
 * creates and mounts an SDCard; later reads reuse it.
 */
namespace HWModules {
  using Microsoft.SPOT;
  using GHI.IO.Storage;
  using System.Threading;


  // The singleton is used to store users' log files

  public sealed class SDStorage {

    /// <summary>
    /// Created unsignaled, so a wait on it blocks until some code calls Set.
    /// </summary>
    public AutoResetEvent evt = new AutoResetEvent (false);
    private MotherBoard mb;
    private static SDStorage _instance;
    private static SDCard sdCard;
    private SDStorage() {
      mb = MotherBoard.Instance;
      sdCard = new SDCard();
      sdCard.Mount();
    }

    public static SDStorage Instance {
      get {
        if ( _instance == null)
          _instance = new SDStorage();
        return _instance;
      }
    }
  }


}
