// stand-in for the host platform: Kingdee.BOS.KDThread
using System;

namespace Kingdee.BOS.KDThread
{
    /// <summary>How a background task ended.</summary>
    public class AsynResult
    {
        public bool Success { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>Runs background work: the task runs to its end, then the callback gets its result.</summary>
    public static class MainWorker
    {
        public static void QuequeTask(Action action, Action<AsynResult> callback)
        {
            AsynResult result = new AsynResult();
            try
            {
                action();
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Exception = ex;
            }
            if (callback != null) callback(result);
        }

        public static void QuequeTask(Context ctx, Action action, Action<AsynResult> callback)
        {
            QuequeTask(action, callback);
        }
    }
}
