namespace Core
{
    /// <summary>
    /// Outcome of a connect attempt. When the attempt failed, IsErrorPermanent tells whether
    /// retrying can help.
    /// </summary>
    public struct ConnectResult
    {
        public bool IsSuccess { get; }

        // If success is false but connection is still possible, set to false
        // For instance, in case of connection lost
        public bool IsErrorPermanent { get; }

        public ConnectResult(bool isConnected, bool hasOtherProblem)
        {
            IsSuccess = isConnected;
            IsErrorPermanent = hasOtherProblem;
        }
    }
}
