namespace brarenex.pipe
{
    public class ClientConnectionInfoData
    {
        public int ConnectionId { get; set; }
        public string ConnectionName { get; set; }
    }
}
