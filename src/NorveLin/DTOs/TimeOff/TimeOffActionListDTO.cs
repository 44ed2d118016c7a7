namespace NorveLin.DTOs.TimeOff
{
    /// <summary>
    /// One action of a request in the time-off lists.
    /// </summary>
    public class TimeOffActionListDTO
    {
        public int Id { get; set; }
        public int TimeOffId { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? LastUpdate { get; set; }
        public int? StatusId { get; set; }
        public string? Status { get; set; }
        public string? Observation { get; set; }
        public int? AuthorizedBy { get; set; }
    }
}
