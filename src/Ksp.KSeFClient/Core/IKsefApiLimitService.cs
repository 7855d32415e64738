namespace Ksp.KSeFClient.Core
{
    /// <summary>
    /// Spaces consecutive KSeF calls, so that the service's request limits are kept.
    /// </summary>
    public interface IKsefApiLimitService
    {
        /// <summary>Returns once the minimum interval since the previous call has passed.</summary>
        Task WaitAsync(CancellationToken cancellationToken);
    }
}
