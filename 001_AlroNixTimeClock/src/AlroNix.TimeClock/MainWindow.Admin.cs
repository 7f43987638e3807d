using System.Windows;

namespace AlroNix.TimeClock;

// Administration members used by the temporary-PIN picker and the duty assignment dialog.
public partial class MainWindow : Window
{
    private AdminAttendanceAssignment? duty;

    private sealed partial record AdminEmployeeOption
    {
        public string Label => $"{DisplayName}  •  ID {EmployeeId}";
    }
}
