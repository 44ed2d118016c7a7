/*
 * Copies a leave type's id, name and code from its entity; the parameterless constructor gives an
 * empty instance for binding or manual filling.
 */
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace NorveLin.DTOs.LeaveType
{
    public class LeaveTypeDTO
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public LeaveTypeDTO(LeaveManagementLeaveType leaveType)
        {
            this.Id = leaveType.Id;
            this.Name = leaveType.Name;
            this.Code = leaveType.Code;
        }
        public LeaveTypeDTO()
        {

        }
    }
}
