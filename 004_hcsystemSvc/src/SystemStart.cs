namespace hc_systemSvc
{
    internal class SystemStart
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
