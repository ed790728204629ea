using System;

namespace Brarovo.Communication
{
    /// <summary>
    /// Service of communication management, lets you send messages between BackOffice and
    /// FrontSoftware
    /// </summary>
    public interface ICommunicatorService: IDisposable
    {
        /// <summary>
        /// Starts service of communication management
        /// </summary>
        void Start();
    }
}
