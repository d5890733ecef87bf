// Stand-in of the CAD host (not the host itself): database connection parameters.
namespace CSAppServices
{
    public class dbcpValue<T>
    {
        public T Value { get; set; }
    }

    public class dbcp
    {
        public string DriverOrProviderName { get; set; }
        public dbcpValue<string> Server { get; set; }
        public dbcpValue<string> Database { get; set; }
        public string NormUserName { get; set; }
        public dbcpValue<int> Port { get; set; }
    }

    public class dbcpDBMSAuthentication : dbcp
    {
        public string Password { get; set; }
    }
}
