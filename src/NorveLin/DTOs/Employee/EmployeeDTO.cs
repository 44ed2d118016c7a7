/*
 * Carries one employee's id, unit, nested person and address data, email address, phone number and
 * a nullable active flag.
 */
using PELVAVIOAuthenticatorDB.Models.User;

namespace NorveLin.DTOs.Employee
{
    public class EmployeeDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public PersonDTO? Person { get; set; }
        public AddressDTO? Address { get; set; }
        public string? EmailAddress { get; set; }
        public string? PhoneNumber { get; set; }
        public bool? IsActive { get; set; }

    }
}
