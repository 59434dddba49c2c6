/*
 * A timestamped export message whose payload is an IMessageData.
 */
using System;

namespace Export
{
    public interface IExportMessage
    {
        IMessageData Data { get; set; }
        DateTime Timestamp { get; set; }
    }
}
