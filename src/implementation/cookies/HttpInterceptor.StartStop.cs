namespace com.sap.nw.nwbc.browser_com.implementation.cookies
{
    public sealed partial class HttpInterceptor
    {
        /// <summary>
        /// start interception: the responses of the interceptor reach OnResponse
        /// </summary>
        public void Start()
        {
            // Calling Start twice does nothing the second time, so OnResponse is never attached
            // twice and never raised twice per response.
            if(_bStarted) {
                return;
            }
            _interceptor.OnResponse += OnResponse;
            // The handler is attached before the native start, so the first responses already
            // reach OnResponse.
            _interceptor.Start();
            _bStarted = true;
        }

        /// <summary>
        /// stop interception
        /// </summary>
        public void Stop()
        {
            if(!_bStarted) {
                return;
            }
            // The handler is detached only after the native stop, so responses arriving until the
            // stop still reach OnResponse.
            _interceptor.Stop();
            _interceptor.OnResponse -= OnResponse;
            _bStarted = false;
        }
    }
}
