// Does the COM client program's part: there is no COM here, so it creates the class directly.
// Usage: Client.exe HOST PORT USER PASSWORD
namespace Client
{
    using System;
    using System.Text;
    using AppServerBridge;

    public static class Program
    {
        public static void Main(string[] args)
        {
            // Disposing the proxy at the end of the block also covers the early return after a
            // failed login.
            using (var server = new ComAppServerProxy())
            {
                // Host and port are passed on as strings; the address is set before the first call
                // goes out.
                server.Set_Appserver(args[0], args[1]);
                int code = server.ProgramLogin(new object[] { args[2], args[3] }, out object dataOut, out string error);
                Console.WriteLine("Login: " + code + " " + error);
                if (code != 0)
                {
                    return;
                }
                Console.WriteLine("Server date: " + server.BuscarFechaServidor());
                object ownerData = "", parameters = DBNull.Value;
                server.AS_ApplyUpdates("Example", Encoding.UTF8.GetBytes("hello"), -1, out int errors, ref ownerData);
                object packet = server.AS_GetRecords("Example", -1, out int records, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("Round trip: " + errors + " errors, " + records + " records: " + Encoding.UTF8.GetString((byte[])packet));
            }
        }
    }
}
