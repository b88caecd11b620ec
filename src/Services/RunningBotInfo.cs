using MibeFen.Controls;
using MibeFen.Models;
using System.Management;


namespace MibeFen.Services
{
    public class RunningBotInfo
    {
        public int ProcessId { get; set; }
        public string Server { get; set; } = "";
        public string Email { get; set; } = "";
        public string ExecutablePath { get; set; } = "";
        public string CommandLine { get; set; } = "";
    }
}
