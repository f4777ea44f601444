using System.ServiceProcess;

namespace WRMSServicoDeEmail.Services
{
    /// <summary>
    /// The installed Windows service of that name, as the Service Control Manager reports it.
    /// </summary>
    public class WindowsServiceController
    {
        private readonly ServiceController _controller;

        public WindowsServiceController(string serviceName)
        {
            _controller = new ServiceController(serviceName);
        }

        public ServiceControllerStatus Status
        {
            get { return _controller.Status; }
        }

        public void StopService()
        {
            _controller.Stop();
        }
    }
}
