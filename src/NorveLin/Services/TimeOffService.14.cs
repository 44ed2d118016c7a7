using NorveLin.Interfaces;

namespace NorveLin.Services
{
    public partial class TimeOffService : ITimeOffService
    {
    }
}
