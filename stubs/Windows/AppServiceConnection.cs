// Stand-in for the store platform's app service (Windows.ApplicationModel.AppService), which the
// store app hosts for BridgeCommunication. No store app runs beside this stand-in, so a connection
// never opens and every message comes back unanswered.
using global::System.Threading.Tasks;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success, AppServiceUnavailable }

    public enum AppServiceResponseStatus { Success, Failure }

    public sealed class AppServiceResponse
    {
        public AppServiceResponseStatus Status { get; internal set; }
        public ValueSet Message { get; internal set; }
    }

    public sealed class AppServiceConnection : global::System.IDisposable
    {
        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            return Task.FromResult(AppServiceConnectionStatus.AppServiceUnavailable);
        }

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            return Task.FromResult(new AppServiceResponse { Status = AppServiceResponseStatus.Failure, Message = new ValueSet() });
        }

        public void Dispose()
        {
        }
    }
}
