/*
 * Holds per-operation state shared between a User and its CallbackData objects: the native
 * operation handle, the cancel flag, the GUI delegates with their dispatcher, and the last
 * feedback and message.
 */
using System.Windows.Threading;

namespace SynoLio
{
	public class Parameters
	{
		public unsafe Parameters()
		{
			this.mOperationHandle = null;
			this.mbCancelReq = false;
			this.mnLastFeedback = 0;
			this.mdwLastMsg = (uint)CallbackType.VTLO_GUIMSG_INVALID;
		}

		public unsafe void* mOperationHandle;

		public bool mbCancelReq;

		public Dispatcher _dispatch;

		public System.Delegate _delegate;

		public System.Delegate _delegateUser;

		public object _object;

		public int mnLastFeedback;

		public uint mdwLastMsg;
	}
}
