using System;

namespace Belvofen.Nornerex.FenriZo
{
    /// <summary>
    /// Common life cycle of the service layers (core, panels, database, debug file).
    /// </summary>
    public interface ISrvBase
    {
        /// <summary>
        /// Every life-cycle member reports its outcome as a Boolean instead of a value or handle.
        /// </summary>
        Boolean Start();
        Boolean Stop();
        Boolean IsRunning();
    }
}
