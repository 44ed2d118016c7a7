/*
 * Manages sick-leave certificates through IApplicationDbContext. It reads them with their code
 * tables and the employee's person record. It creates, updates and deletes them together with the
 * linked time-off record, its actions and the monthly contribution rows, and it maintains the
 * certificate-code table. Creating a sick leave writes in a fixed order (time off, time-off
 * action, sick leave, monthly contributions) because later rows need the database-generated Ids of
 * the time off and the sick leave. Two recalculation methods fill a SickLeaveDTO with daily
 * allowance, calendar and business days and the allowance split, then return that same DTO without
 * saving. Business-day counts come from ITimeOffService for a date range in a unit, and the
 * remaining methods project lookup tables into small Id/Name DTOs.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using SynoRel.DTOs;
using SynoRel.DTOs.HealthInsurance;
using SynoRel.DTOs.SickLeave;
using SynoRel.DTOs.SickLeavesCertificateCodes;
using SynoRel.Interfaces;

namespace SynoRel.Services
{
     /// <summary>
     /// Both dependencies arrive through the constructor, and the class keeps no other state
     /// between calls.
     /// </summary>
     public class SickLeaveService : ISickLeaveService
    {
        /// <summary>
        /// Every query runs on the entity sets of this context, while saving and entry-state
        /// changes go through its Instance property.
        /// </summary>
        private IApplicationDbContext _db;
        /// <summary>
        /// Supplies the business-day count for a date range in a unit, used for time-off actions
        /// and for both recalculations.
        /// </summary>
        private ITimeOffService _timeOffService;

        public SickLeaveService(IApplicationDbContext dbContext, ITimeOffService timeOffService)
        {
            _db = dbContext;
            _timeOffService = timeOffService;
        }
        /// <summary>
        /// Returns every sick leave of the unit paired with the employee's person record. Each
        /// leave comes with its certificate code and disease group, insurance fund, emergency code,
        /// contagious disease code, leave type and prescription place loaded.
        /// </summary>
        public async Task<IEnumerable<SickLeaveDTO>> GetSickLeaves(int unitId)
        {
            var sickLeaves = await _db.LeaveManagementSickLeaves
                                        .Include(x => x.CertificateCode)
                                                    .ThenInclude(x => x.DiseaseGroup)
                                        .Include(x => x.HealthInsuranceFund)
                                        .Include(x => x.EmergencyCode)
                                        .Include(x => x.ContagiousDiseaseCode)
                                        .Include(x => x.LeaveType)
                                        .Include(x => x.PrescriptionPlace)
                                        .Where(x => x.UnitId == unitId)
                                        .ToListAsync();

            // Returning early skips the person lookup entirely when the unit has no sick leaves.
            if (!sickLeaves.Any())
            {
                return new List<SickLeaveDTO>();
            }

            // Collecting distinct employee ids lets a single query fetch the persons for all
            // leaves instead of one query per leave.
            var employeeIds = sickLeaves
                                .Select(e => e.EmployeeId)
                                .Distinct()
                                .ToList();

            // Joins user rows to person rows on PersonId and keys the result by user id. Contains
            // on the in-memory id list becomes an IN filter in SQL, and ToDictionaryAsync throws
            // if the join yields two rows for one user id.
            var employees = await _db.UsersViews
                                .Join(_db.PersonsViews,
                                      user => user.PersonId,
                                      person => person.Id,
                                        (user, person) => new { user, person })
                                .Where(x => employeeIds.Contains(x.user.Id))
                                .Select(x => new { x.user.Id, x.person })
                                .ToDictionaryAsync(x => x.Id, x => x.person);

            // Every EmployeeId must appear in the dictionary. A leave whose employee has no
            // matching user and person row makes the indexer throw KeyNotFoundException.
            var sickLeaveDTOs = sickLeaves
                                .Select(x => new SickLeaveDTO(x, employees[x.EmployeeId]))
                                .ToList();

            return sickLeaveDTOs;
        }

        /// <summary>
        /// Same shape as GetSickLeaves but filtered by employee only, so leaves from any unit are
        /// returned, and without the leave type and prescription place navigations.
        /// </summary>
        public async Task<IEnumerable<SickLeaveDTO>> GetSickLeavesDataSource(int employeeId)
        {
            var sickLeaves = await _db.LeaveManagementSickLeaves
                                        .Include(x => x.CertificateCode)
                                                    .ThenInclude(x => x.DiseaseGroup)
                                        .Include(x => x.HealthInsuranceFund)
                                        .Include(x => x.EmergencyCode)
                                        .Include(x => x.ContagiousDiseaseCode)
                                        .Where(x => x.EmployeeId == employeeId)
                                        .ToListAsync();

            // With no leaves the employee query is skipped and an empty list is returned.
            if (!sickLeaves.Any())
            {
                return new List<SickLeaveDTO>();
            }

            // Expects exactly one user/person pair for the employee. SingleOrDefaultAsync throws
            // on more than one row, and with none, employee is null when its person is read below.
            var employee = await _db.UsersViews
                                    .Join(_db.PersonsViews,
                                        user => user.PersonId,
                                        person => person.Id,
                                        (user, person) => new { user, person })
                                    .Where(x => x.user.Id == employeeId)
                                    .Select(x => new { x.user.Id, x.person })
                                    .SingleOrDefaultAsync();

            var sickLeaveDTOs = sickLeaves
                                .Select(x => new SickLeaveDTO(x, employee.person))
                                .ToList();

            return sickLeaveDTOs;
        }

        /// <summary>
        /// Creates the time off, one time-off action, the sick leave and its monthly contributions
        /// in separate saves and returns the new sick-leave Id.
        /// </summary>
        public async Task<int> AddSickLeave(SickLeaveDTO sickLeaveDTO, int unitId, int userId)
        {
            var timeOff = new LeaveManagementTimeOff()
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = sickLeaveDTO.EmployeeId,
            };
            // Saving at once makes the database assign timeOff.Id, which both the action and the
            // sick leave below reference.
            _db.LeaveManagementTimeOffs.Add(timeOff);
            await _db.Instance.SaveChangesAsync();

            // The certificate code must exist. Its LeaveTypeId becomes the action's TypeId and the
            // sick leave's LeaveTypeId, so a missing code makes those reads throw.
            var certificateCode = await _db.LeaveManagementSickLeaveCertificateCodes
                                                    .FirstOrDefaultAsync(x => x.Id == sickLeaveDTO.CertificateCode.Id);
            // Records the leave period as a time-off action with StatusId fixed at 2.
            // BusinessDaysOff is counted by ITimeOffService from FromDate to ToDate for this unit.
            var timeOffAction = new LeaveManagementTimeOffAction
            {
                CreationDate = DateTime.Now,
                UnitId = unitId,
                UserId = userId,
                StatusId = 2,
                StartDate = sickLeaveDTO.FromDate,
                EndDate = sickLeaveDTO.ToDate,
                BusinessDaysOff = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeaveDTO.FromDate), Convert.ToDateTime(sickLeaveDTO.ToDate), unitId),
                TimeOffId = timeOff.Id,
                TypeId = certificateCode.LeaveTypeId
            };
            _db.LeaveManagementTimeOffActions.Add(timeOffAction);
            // The action is saved before the sick leave is built. The sick leave links to the time
            // off, not to this action.
            await _db.Instance.SaveChangesAsync();

            // Optional Ids stay null when the DTO has none. The numeric totals pass through
            // Convert.ToInt32 or Convert.ToDecimal, which turn a null value into 0, so missing
            // amounts are stored as zero.
            var sickLeave = new LeaveManagementSickLeave()
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = Convert.ToInt32(sickLeaveDTO.EmployeeId),
                LeaveSeries = sickLeaveDTO.LeaveSeries,
                LeaveNumber = Convert.ToInt32(sickLeaveDTO.LeaveNumber),
                LeaveDate = Convert.ToDateTime(sickLeaveDTO.LeaveDate),
                ParentId = sickLeaveDTO.InitialLeaveId == null ? null : Convert.ToInt32(sickLeaveDTO.InitialLeaveId),
                LeaveTypeId = Convert.ToInt32(certificateCode.LeaveTypeId),
                CertificateCodeId = sickLeaveDTO.CertificateCode.Id,
                EmergencyCodeId = sickLeaveDTO.EmergencyCodeId == null ? null : Convert.ToInt32(sickLeaveDTO.EmergencyCodeId),
                ContagiousDiseaseCodeId = sickLeaveDTO.ContagiousDiseaseCodeId == null ? null : sickLeaveDTO.ContagiousDiseaseCodeId,
                PrescriptionPlaceId = sickLeaveDTO.PrescriptionPlaceId == null ? null : Convert.ToInt32(sickLeaveDTO.PrescriptionPlaceId),
                FromDate = Convert.ToDateTime(sickLeaveDTO.FromDate),
                ToDate = Convert.ToDateTime(sickLeaveDTO.ToDate),
                SpecializedDoctorOpinionNumber = sickLeaveDTO.SpecializedDoctorOpinionNumber,
                MaternalRiskOpinionNumber = sickLeaveDTO.MaternalRiskOpinionNumber,
                HealthInsuranceFundId = sickLeaveDTO.HealthInsuranceFundId == null ? null : sickLeaveDTO.HealthInsuranceFundId,
                ChildPersonalCode = sickLeaveDTO.ChildPersonalCode,
                DoctorName = sickLeaveDTO.DoctorName,
                DoctorUnitConvention = sickLeaveDTO.DoctorUnitConvention,
                Percentage = Convert.ToInt32(sickLeaveDTO.Percentage),
                SickLeaveCalendarDays = Convert.ToInt32(sickLeaveDTO.SickLeaveCalendarDays),
                SickLeaveBusinessDays = Convert.ToInt32(sickLeaveDTO.SickLeaveBusinessDays),
                TotalGrossIncome = Convert.ToInt32(sickLeaveDTO.TotalGrossIncome),
                TotalContributionDays = Convert.ToInt32(sickLeaveDTO.TotalContributionDays),
                DailyAllowance = Convert.ToDecimal(sickLeaveDTO.DailyAllowance),
                UnitDays = Convert.ToInt32(sickLeaveDTO.UnitDays),
                HealthFundDays = Convert.ToInt32(sickLeaveDTO.HealthFundDays),
                AccidentFundDays = Convert.ToInt32(sickLeaveDTO.AccidentFundDays),
                UnitAllowance = Convert.ToInt32(sickLeaveDTO.UnitAllowance),
                HealthFundAllowance = Convert.ToInt32(sickLeaveDTO.HealthFundAllowance),
                AccidentFundAllowance = Convert.ToInt32(sickLeaveDTO.AccidentFundAllowance),
                SickLeaveAllowance = Convert.ToInt32(sickLeaveDTO.SickLeaveAllowance),
                TimeOffId = Convert.ToInt32(timeOff.Id)
            };
            _db.LeaveManagementSickLeaves.Add(sickLeave);
            // Saving here gives sickLeave.Id, which every monthly contribution row needs as its
            // SickLeaveId.
            await _db.Instance.SaveChangesAsync();
            // A null list skips the contributions. Otherwise all rows are added first and written
            // together in one save.
            if (sickLeaveDTO.MonthlyContributions !=  null)
            {
                foreach (var item in sickLeaveDTO.MonthlyContributions)
                {
                    var monthlyContributions = new LeaveManagementSickLeaveMonthlyContribution()
                    {
                        SickLeaveId = sickLeave.Id,
                        Month = Convert.ToInt32(item.Month),
                        Year = Convert.ToInt32(item.Year),
                        BusinessDays = item.BusinessDays,
                        ContributionDays = item.ContributionDays,
                        MonthlyGrossIncome = item.MonthlyGrossIncome
                    };
                    _db.LeaveManagementSickLeaveMonthlyContributions.Add(monthlyContributions);
                }
                await _db.Instance.SaveChangesAsync();
            }
            return sickLeave.Id;
        }
        
        /// <summary>
        /// Loads one sick leave with its code tables and monthly contributions and pairs it with
        /// the employee's person record.
        /// </summary>
        public async Task<SickLeaveDTO> GetSickLeave(int id)
        {
            var sickLeave = await _db.LeaveManagementSickLeaves
                                    .Include(x => x.CertificateCode)
                                                .ThenInclude(x => x.DiseaseGroup)
                                    .Include(x => x.HealthInsuranceFund)
                                    .Include(x => x.EmergencyCode)
                                    .Include(x => x.ContagiousDiseaseCode)
                                    .Include(x => x.LeaveManagementSickLeaveMonthlyContributions)                                    
                                    .FirstOrDefaultAsync(x => x.Id == id);

            // The id must exist. With no match, sickLeave is null and reading its EmployeeId while
            // building this query throws.
            var employee = await _db.UsersViews
                                    .Join(_db.PersonsViews,
                                        user => user.PersonId,
                                        person => person.Id,
                                        (user, person) => new { user, person })
                                    .Where(x => x.user.Id == sickLeave.EmployeeId)
                                    .Select(x => new { x.user.Id, x.person })
                                    .SingleOrDefaultAsync();

            var sickLeaveDTO = new SickLeaveDTO(sickLeave, employee.person);
            return sickLeaveDTO;
        }

        /// <summary>
        /// Appends a new time-off action for the edited period rather than changing earlier ones,
        /// upserts the monthly contributions, and overwrites the sick leave's fields. It returns
        /// the incoming DTO. Both the time off and the sick leave are looked up together with the
        /// unit id, so records of another unit are not touched.
        /// </summary>
        public async Task<SickLeaveDTO> UpdateSickLeave(SickLeaveDTO sickLeaveDTO, int unitId, int userId)
        {
            // The certificate code must exist, since its LeaveTypeId feeds both the new action and
            // the sick leave.
            var certificateCode = await _db.LeaveManagementSickLeaveCertificateCodes
                                        .FirstOrDefaultAsync(x => x.Id == sickLeaveDTO.CertificateCode.Id);

            // Including the actions collection lets the new action be attached through the
            // navigation property below.
            var timeOff = await _db.LeaveManagementTimeOffs
                                .Include(t => t.LeaveManagementTimeOffActions)
                                    .FirstOrDefaultAsync(t => t.Id == sickLeaveDTO.TimeOffId && t.UnitId == unitId);

            if (timeOff != null)
            {
                // Mirrors the action AddSickLeave writes, with BusinessDaysOff recounted for the
                // new dates and an Observation text added. The earlier actions stay as they were.
                var timeoffAction = new LeaveManagementTimeOffAction
                {
                    CreationDate = DateTime.Now,
                    UnitId = unitId,
                    UserId = userId,
                    StatusId = 2,
                    StartDate = sickLeaveDTO.FromDate,
                    EndDate = sickLeaveDTO.ToDate,
                    BusinessDaysOff = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeaveDTO.FromDate), Convert.ToDateTime(sickLeaveDTO.ToDate), unitId),
                    TimeOffId = timeOff.Id,
                    TypeId = certificateCode.LeaveTypeId,
                    Observation = "Modificare CM"
                };
                timeOff.LeaveManagementTimeOffActions.Add(timeoffAction);
                await _db.Instance.SaveChangesAsync();
            }
            // Matched by the DTO's Id and the unit. When nothing matches, the contribution upsert
            // and the field copy are both skipped.
            var sickLeave = await _db.LeaveManagementSickLeaves
                .FirstOrDefaultAsync(x => x.Id == sickLeaveDTO.Id && x.UnitId == unitId);
            if (sickLeave is not null && sickLeaveDTO.MonthlyContributions !=  null)
            {
                foreach (var item in sickLeaveDTO.MonthlyContributions)
                {
                    // Finds an existing row by the item's Id within this sick leave only. An item
                    // whose Id is new or belongs to another sick leave gets a fresh row attached
                    // to this one.
                    var mc = await _db.LeaveManagementSickLeaveMonthlyContributions
                                    .FirstOrDefaultAsync(x => x.Id == item.Id && x.SickLeaveId == sickLeaveDTO.Id);
                    if (mc is null)
                    {
                        mc = new LeaveManagementSickLeaveMonthlyContribution() { SickLeaveId = sickLeave.Id };
                        _db.LeaveManagementSickLeaveMonthlyContributions.Add(mc);
                    }
                    // Fields are copied for both new and existing rows and each item is saved on
                    // its own. Rows absent from the incoming list remain in the database.
                    mc.Year = item.Year;
                    mc.Month = item.Month;
                    mc.BusinessDays = item.BusinessDays;
                    mc.ContributionDays = item.ContributionDays;
                    mc.MonthlyGrossIncome = item.MonthlyGrossIncome;
                    await _db.Instance.SaveChangesAsync();
                }
            }
            var lastTimeOffAction = sickLeave is null ? null : await _db.LeaveManagementTimeOffActions
                                        .Where(x => x.TimeOffId == sickLeave.TimeOffId)
                                        .OrderByDescending(x => x.CreationDate)
                                        .FirstOrDefaultAsync();
            // Only descriptive fields, code links and amounts are overwritten. UnitId, UserId,
            // EmployeeId and TimeOffId keep their stored values.
            if (sickLeave is not null)
            {
                sickLeave.LeaveSeries = sickLeaveDTO.LeaveSeries;
                sickLeave.LeaveNumber = Convert.ToInt32(sickLeaveDTO.LeaveNumber);
                sickLeave.LeaveDate = Convert.ToDateTime(sickLeaveDTO.LeaveDate);
                // ParentId, ContagiousDiseaseCodeId and HealthInsuranceFundId treat 0 or a
                // negative Id like null and store no link. EmergencyCodeId and PrescriptionPlaceId
                // only map null to null.
                sickLeave.ParentId = sickLeaveDTO.InitialLeaveId == null || sickLeaveDTO.InitialLeaveId <= 0 ? null : Convert.ToInt32(sickLeaveDTO.InitialLeaveId);
                sickLeave.CertificateCodeId = sickLeaveDTO.CertificateCode.Id;
                sickLeave.LeaveTypeId = Convert.ToInt32(certificateCode.LeaveTypeId);
                sickLeave.EmergencyCodeId = sickLeaveDTO.EmergencyCodeId == null ? null :  sickLeaveDTO.EmergencyCodeId;
                sickLeave.ContagiousDiseaseCodeId = sickLeaveDTO.ContagiousDiseaseCodeId == null || sickLeaveDTO.ContagiousDiseaseCodeId <= 0 ? null : sickLeaveDTO.ContagiousDiseaseCodeId;
                sickLeave.PrescriptionPlaceId = sickLeaveDTO.PrescriptionPlaceId == null ? null : Convert.ToInt32(sickLeaveDTO.PrescriptionPlaceId);
                sickLeave.FromDate = Convert.ToDateTime(sickLeaveDTO.FromDate);
                sickLeave.ToDate = Convert.ToDateTime(sickLeaveDTO.ToDate);
                sickLeave.SpecializedDoctorOpinionNumber = sickLeaveDTO.SpecializedDoctorOpinionNumber;
                sickLeave.MaternalRiskOpinionNumber = sickLeaveDTO.MaternalRiskOpinionNumber;
                sickLeave.ChildPersonalCode = sickLeaveDTO.ChildPersonalCode;
                sickLeave.DoctorName = sickLeaveDTO.DoctorName;
                sickLeave.DoctorUnitConvention = sickLeaveDTO.DoctorUnitConvention;
                sickLeave.HealthInsuranceFundId = sickLeaveDTO.HealthInsuranceFundId == null || sickLeaveDTO.HealthInsuranceFundId <= 0 ? null : sickLeaveDTO.HealthInsuranceFundId;
                sickLeave.Percentage = Convert.ToInt32(sickLeaveDTO.Percentage);
                sickLeave.SickLeaveCalendarDays = Convert.ToInt32(sickLeaveDTO.SickLeaveCalendarDays);
                sickLeave.SickLeaveBusinessDays = Convert.ToInt32(sickLeaveDTO.SickLeaveBusinessDays);
                sickLeave.TotalGrossIncome = Convert.ToInt32(sickLeaveDTO.TotalGrossIncome);
                sickLeave.TotalContributionDays = Convert.ToInt32(sickLeaveDTO.TotalContributionDays);
                sickLeave.DailyAllowance = Convert.ToDecimal(sickLeaveDTO.DailyAllowance);
                sickLeave.UnitDays = Convert.ToInt32(sickLeaveDTO.UnitDays);
                sickLeave.HealthFundDays = Convert.ToInt32(sickLeaveDTO.HealthFundDays);
                sickLeave.AccidentFundDays = Convert.ToInt32(sickLeaveDTO.AccidentFundDays);
                sickLeave.UnitAllowance = Convert.ToInt32(sickLeaveDTO.UnitAllowance);
                sickLeave.HealthFundAllowance = Convert.ToInt32(sickLeaveDTO.HealthFundAllowance);
                sickLeave.AccidentFundAllowance = Convert.ToInt32(sickLeaveDTO.AccidentFundAllowance);
                sickLeave.SickLeaveAllowance = Convert.ToInt32(sickLeaveDTO.SickLeaveAllowance);
            }
            // One save writes all field changes to the sick leave. The action and the
            // contributions were already saved above.
            await _db.Instance.SaveChangesAsync();
            // The DTO comes back as sent, so Ids the database assigned to new contribution rows
            // are not copied into it.
            return sickLeaveDTO;
        }

        /// <summary>
        /// Deletes the unit's sick leave after removing its monthly contributions, then the
        /// time-off actions, then the linked time off, saving after each step. It returns false
        /// only when no sick leave with this id exists in the unit.
        /// </summary>
        public async Task<bool> DeleteSickLeave(int id, int unitId)
        {
            var sickLeave = await _db.LeaveManagementSickLeaves
                .Where(x => x.Id == id && x.UnitId == unitId).FirstOrDefaultAsync();

            if(sickLeave == null)
            {
                return false;
            }

            // Contributions reference the sick leave through SickLeaveId and are removed in their
            // own save before anything else.
            var monthlyContributions = await  _db.LeaveManagementSickLeaveMonthlyContributions
                .Where(x => x.SickLeaveId == id).ToListAsync();
            
            if (monthlyContributions is not null)
            {
                _db.LeaveManagementSickLeaveMonthlyContributions.RemoveRange(monthlyContributions);
                await _db.Instance.SaveChangesAsync();
            }
            
            // The time off is matched by the sick leave's TimeOffId and the same unit. If none is
            // found, only the sick leave itself is removed below.
            var timeOff = await _db.LeaveManagementTimeOffs
                .FirstOrDefaultAsync(t => t.Id == sickLeave.TimeOffId && t.UnitId == unitId);

            if (timeOff != null)
            {
                // Actions reference the time off through TimeOffId, so they are removed and saved
                // before the time off is marked Deleted.
                var actions = await _db.LeaveManagementTimeOffActions
                    .Where(x => x.TimeOffId == timeOff.Id).ToListAsync();
                
                _db.LeaveManagementTimeOffActions.RemoveRange(actions);
                await _db.Instance.SaveChangesAsync();
                _db.Instance.Entry(timeOff).State = EntityState.Deleted;
                await _db.Instance.SaveChangesAsync();
            }
            
            // Marking the already tracked entry Deleted removes the sick leave without a second
            // lookup.
            _db.Instance.Entry(sickLeave).State = EntityState.Deleted;
            await _db.Instance.SaveChangesAsync();

            return true;
        }
        
        public async Task<IEnumerable<UtilityDTO_Int>> GetEmployeeSickLeaves(int id, int unitId)
        {
            // Get employee leaves
            List<LeaveManagementSickLeave> medicalLeaves = new List<LeaveManagementSickLeave>();
            // employeeId = 0 -> all employees (HR person)
            if (id == 0)
            {
                // Labels are series and number joined by a space, so series AB with number 123
                // gives "AB 123".
                medicalLeaves = await _db.LeaveManagementSickLeaves
                                .Where(x => x.UnitId == unitId)
                                .ToListAsync();
            }
            else
            {
                medicalLeaves = await _db.LeaveManagementSickLeaves
                                    .Where(x => x.EmployeeId == id && x.UnitId == unitId)
                                    .ToListAsync();
            }

            // Extract details and put into DTO
            return medicalLeaves
                    .Select(x => new UtilityDTO_Int()
                    {
                        Id = x.Id,
                        Name = x.LeaveSeries + " " + x.LeaveNumber.ToString()
                    }).ToList();
        }
        
        /// <summary>
        /// Returns every certificate code in the table with Id, Code and Name. No unit or
        /// date-range filter is applied.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Ext<int>>> GetCertificateCodes()
        {
            var certificateCodes = await _db.LeaveManagementSickLeaveCertificateCodes.ToListAsync();

            return certificateCodes
                    .Select(x => new UtilityDTO_Ext<int>
                    {
                        Id = x.Id,
                        Code = x.Code,
                        Name = x.Name
                    }).ToList();
        }
        
        /// <summary>
        /// Wraps every certificate code in SickLeavesCertificateCodesDTO, with the query filtered
        /// by neither unit nor date range.
        /// </summary>
        public async Task<IEnumerable<SickLeavesCertificateCodesDTO>> GetCertificateCodesDataSource(int unitId)
        {
            var certificateCodes = await _db.LeaveManagementSickLeaveCertificateCodes.ToListAsync();

            var certificateCodesDTOList = new List<SickLeavesCertificateCodesDTO>();
            foreach (var certificateCode in certificateCodes)
            {
                var certificateCodesDTO = new SickLeavesCertificateCodesDTO(certificateCode);
                certificateCodesDTOList.Add(certificateCodesDTO);
            }

            return certificateCodesDTOList;
        }
        
        /// <summary>
        /// An unknown id passes null to the DTO constructor, so the outcome then depends on that
        /// constructor.
        /// </summary>
        public async Task<SickLeavesCertificateCodesDTO> GetCertificateCode(int id)
        {
            var certificateCode = await _db.LeaveManagementSickLeaveCertificateCodes
                                    .Where(x => x.Id == id)
                                    .FirstOrDefaultAsync();
            var sickLeavesCertificateCodesDTO = new SickLeavesCertificateCodesDTO(certificateCode);
            return sickLeavesCertificateCodesDTO;
        }
        
        /// <summary>
        /// Lists all prescription places as Id and Name for selection lists.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetPrescriptionPlaces()
        {
            var prescriptionPlaces = await _db.LeaveManagementPrescriptionPlaces.ToListAsync();

            return prescriptionPlaces
                    .Select(x => new UtilityDTO_Int
                    {
                        Id = x.Id,
                        Name = x.Name
                    }).ToList();
        }
        
        /// <summary>
        /// Lists all health insurance funds with Id, Name and Code.
        /// </summary>
        public async Task<IEnumerable<HealthInsuranceDTO>> GetHealthInsuranceFunds()
        {
            var healthInsurance = await _db.LeaveManagementHealthInsuranceFunds.ToListAsync();

            return healthInsurance
                    .Select(x => new HealthInsuranceDTO
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Code = x.Code
                    }).ToList();
        }

        /// <summary>
        /// Lists all emergency codes as Id and Name.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetEmergencys()
        {

            var emergency = await _db.LeaveManagementEmergencies.ToListAsync();

            return emergency
                    .Select(x => new UtilityDTO_Int
                    {
                        Id = x.Id,
                        Name = x.Name
                    }).ToList();
        }
        
        /// <summary>
        /// Offers the sick leaves that can be chosen as the initial leave for another one.
        /// Candidates must have the same employee and unit, must not be the leave given by
        /// sickLeaveId, and must have no parent themselves, so only root leaves are offered.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetInitialSickLeaves(int employeeId, int sickLeaveId, int unitId)
        {
            var sickLeaveParents = await _db.LeaveManagementSickLeaves
                                        .Where(x => x.EmployeeId == employeeId && x.Id != sickLeaveId && x.UnitId == unitId && x.ParentId == null)
                                        .ToListAsync();
            var utilityDTO_Ints = new List<UtilityDTO_Int>();
            if (sickLeaveParents != null)
            {
                foreach (var sickLeaveParent in sickLeaveParents)
                {
                    if (sickLeaveParent is not null)
                    {
                        var utilityDTO_Int = new UtilityDTO_Int();
                        utilityDTO_Int.Id = sickLeaveParent.Id;
                        // Label is series, number and date separated by " | ". The month name
                        // follows the current culture, and the leading space in the format string
                        // adds a second space after the last separator.
                        utilityDTO_Int.Name = sickLeaveParent.LeaveSeries + " | " + sickLeaveParent.LeaveNumber.ToString() + " | " + sickLeaveParent.LeaveDate.ToString(" dd MMMM yyyy");
                        utilityDTO_Ints.Add(utilityDTO_Int);
                    }
                }
            }
            return utilityDTO_Ints;
        }
        
        /// <summary>
        /// Recomputes the derived values from the totals and day split already on the DTO and
        /// returns the same instance. The database is only read, to fetch the certificate code's
        /// leave type.
        /// </summary>
        public async Task<SickLeaveDTO> GetSickLeaveReCalculationBase(SickLeaveDTO sickLeave, int unitId)
        {
            int percentageBase = 100;
            //VALORE INDENNITA' G.
            sickLeave.DailyAllowance = Math.Round((Convert.ToInt32(sickLeave.TotalContributionDays) == 0) ? 0 
                : Convert.ToDecimal(Convert.ToInt32(sickLeave.TotalGrossIncome)) / Convert.ToInt32(sickLeave.TotalContributionDays), 2);

            // The certificate code must exist, since its LeaveTypeId is copied to the DTO below.
            var certificateCode = await _db.LeaveManagementSickLeaveCertificateCodes
                                        .FirstOrDefaultAsync(x => x.Id == sickLeave.CertificateCode.Id);

            // Calendar days count both ends: the same day for FromDate and ToDate gives 1, and the
            // 1st to the 10th of a month gives 10.
            sickLeave.SickLeaveCalendarDays = Convert.ToInt32((Convert.ToDateTime(sickLeave.ToDate) - Convert.ToDateTime(sickLeave.FromDate)).TotalDays) + 1;
            sickLeave.SickLeaveBusinessDays = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeave.FromDate), Convert.ToDateTime(sickLeave.ToDate), unitId);
            sickLeave.LeaveTypeId = certificateCode.LeaveTypeId;
            
            // Decontarea unitatii (barem 5 zile / cc 2/3 --> pana la 3 zile)
            sickLeave.UnitAllowance = Convert.ToInt32(sickLeave.UnitDays * sickLeave.DailyAllowance * Convert.ToDecimal(sickLeave.Percentage) / percentageBase);
            sickLeave.HealthFundAllowance = Convert.ToInt32(sickLeave.HealthFundDays * sickLeave.DailyAllowance * Convert.ToDecimal(sickLeave.Percentage) / percentageBase);
            sickLeave.AccidentFundAllowance = Convert.ToInt32(sickLeave.AccidentFundDays * sickLeave.DailyAllowance * Convert.ToDecimal(sickLeave.Percentage) / percentageBase);
            // The total adds the three already-rounded parts, so it can differ by a unit or two
            // from rounding the whole amount once.
            sickLeave.SickLeaveAllowance = sickLeave.UnitAllowance + sickLeave.HealthFundAllowance + sickLeave.AccidentFundAllowance;

            return sickLeave;
        }
        
        /// <summary>
        /// Rebuilds every derived value from the monthly contributions and the certificate code. It
        /// zeroes the totals and day split, sums the months, derives daily allowance and day
        /// counts, splits the business days between unit, health fund and accident fund by code,
        /// and prices each part. The DTO is changed in place and returned, and nothing is saved.
        /// </summary>
        public async Task<SickLeaveDTO> GetReCalculationMonthlyContributions(SickLeaveDTO sickLeave, int unitId)
        {
            int percentageBase = 100;
            // SICK LEAVE VALUES
            sickLeave.ReadOnly = false;
            // Zeroing first makes the split start clean. A code that matches none of the groups
            // below therefore leaves every day count and allowance at 0.
            sickLeave.TotalGrossIncome = 0;
            sickLeave.TotalContributionDays = 0;
            sickLeave.DailyAllowance = 0;
            sickLeave.UnitDays = 0;
            sickLeave.HealthFundDays = 0;
            sickLeave.AccidentFundDays = 0;
            sickLeave.UnitAllowance = 0;
            sickLeave.HealthFundAllowance = 0;
            sickLeave.AccidentFundAllowance = 0;
            sickLeave.MonthlyContributions = sickLeave.MonthlyContributions;

            // MonthlyContributions must not be null here. Only positive values are summed, so
            // months with 30 and 31 contribution days and 4000 and 5000 income give 61 days and
            // 9000, while a zero or negative month adds nothing.
            foreach (var item in sickLeave.MonthlyContributions)
            {
                if (item.ContributionDays > 0)
                {
                    sickLeave.TotalContributionDays += item.ContributionDays;
                }

                if (item.MonthlyGrossIncome > 0)
                {
                    sickLeave.TotalGrossIncome += item.MonthlyGrossIncome;
                }
            }
            
            //VALORE INDENNITA' G.
            sickLeave.DailyAllowance = Math.Round((Convert.ToInt32(sickLeave.TotalContributionDays) == 0) ? 0 
                : Convert.ToDecimal(Convert.ToInt32(sickLeave.TotalGrossIncome)) / Convert.ToInt32(sickLeave.TotalContributionDays), 2);

            // The code must exist, since its Code selects the split below and its LeaveTypeId is
            // copied to the DTO.
            var certificateCode = await _db.LeaveManagementSickLeaveCertificateCodes
                                        .FirstOrDefaultAsync(x => x.Id == sickLeave.CertificateCode.Id);

            sickLeave.Percentage = sickLeave.Percentage;
            // Both ends of the period count; the business days come from ITimeOffService over the
            // same period.
            sickLeave.SickLeaveCalendarDays = Convert.ToInt32((Convert.ToDateTime(sickLeave.ToDate) - Convert.ToDateTime(sickLeave.FromDate)).TotalDays) + 1;
            sickLeave.SickLeaveBusinessDays = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeave.FromDate), Convert.ToDateTime(sickLeave.ToDate), unitId);

            
            // The three code lists are disjoint, so at most one of the blocks below sets the day
            // split.
            if (certificateCode.Code == "01" || certificateCode.Code == "05" || certificateCode.Code == "06" || certificateCode.Code == "12" || certificateCode.Code == "13" || certificateCode.Code == "14" || certificateCode.Code == "16")
                //IF not can be initial or prelungire - no direct link
                //IF is prelungire - get initial date
                //IF is NOT prelungire 
                // Decontarea unitatii (barem 5 zile / cc 1501 [retrocedat])
                {
                    // A positive InitialLeaveId links this leave to an earlier one. A null or
                    // non-positive value makes the comparison false and takes the else branch.
                    if (sickLeave.InitialLeaveId > 0)
                    {
                        // 16 - 5zile – retrocedat (zile numara incepand cu a sasea zi)
                        var initialSickLeave = await _db.LeaveManagementSickLeaves
                            .FirstOrDefaultAsync(x => x.UnitId == unitId && x.Id == sickLeave.InitialLeaveId);

                        // When the initial leave lasted fewer than 5 calendar days, the unit gets
                        // this leave's business days minus those calendar days and the health fund
                        // gets the rest. With 8 business days after a 3-day initial leave,
                        // UnitDays is 5 and HealthFundDays is 3.
                        if (initialSickLeave.SickLeaveCalendarDays < 5)
                        {
                            sickLeave.UnitDays = sickLeave.SickLeaveBusinessDays - initialSickLeave.SickLeaveCalendarDays;
                            sickLeave.HealthFundDays = sickLeave.SickLeaveBusinessDays - sickLeave.UnitDays;
                        }
                        else
                        {
                            // An initial leave of 5 or more calendar days moves all business days
                            // to the health fund.
                            sickLeave.UnitDays = 0;
                            sickLeave.HealthFundDays = sickLeave.SickLeaveBusinessDays;
                        }
                    }
                    else
                    {
                        // For more than 5 calendar days, the unit gets the business days inside
                        // the first five calendar days (FromDate to FromDate plus 4) and the
                        // health fund gets the remainder. If the service counts 8 in total and 4
                        // in that window, each side gets 4. Five days or fewer all go to the unit.
                        if (sickLeave.SickLeaveCalendarDays > 5)
                        {
                            sickLeave.UnitDays = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeave.FromDate), Convert.ToDateTime(sickLeave.FromDate).AddDays(4), unitId);
                            sickLeave.HealthFundDays = sickLeave.SickLeaveBusinessDays - sickLeave.UnitDays;
                        }
                        else
                        {
                            sickLeave.UnitDays = sickLeave.SickLeaveBusinessDays;
                        }
                    }
                }
            if (certificateCode.Code == "07" || certificateCode.Code == "08" || certificateCode.Code == "09" || certificateCode.Code == "10" || certificateCode.Code == "15" || certificateCode.Code == "17" || certificateCode.Code == "51" || certificateCode.Code == "91" || certificateCode.Code == "92")  
                {
                    // This group sends every business day to the health fund, leaving unit and
                    // accident-fund days at 0.
                    sickLeave.HealthFundDays = sickLeave.SickLeaveBusinessDays;
                }
            if (certificateCode.Code == "02" || certificateCode.Code == "03" || (certificateCode.Code == "04"))
            //IF is IT Leave
                {
                    // For more than 3 calendar days, the unit gets the business days in the first
                    // three calendar days (FromDate to FromDate plus 2) and the accident fund the
                    // rest. With 7 business days and 3 in that window, UnitDays is 3 and
                    // AccidentFundDays is 4. Three days or fewer all go to the unit.
                    if (sickLeave.SickLeaveCalendarDays > 3)
                    {
                        sickLeave.UnitDays = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeave.FromDate), Convert.ToDateTime(sickLeave.FromDate).AddDays(2), unitId);
                        sickLeave.AccidentFundDays = sickLeave.SickLeaveBusinessDays - sickLeave.UnitDays;
                    }
                    else
                    {
                        sickLeave.UnitDays = sickLeave.SickLeaveBusinessDays;
                    }
                }
                
            sickLeave.LeaveTypeId = certificateCode.LeaveTypeId;
            // Decontarea unitatii (barem 5 zile / cc 2/3 --> pana la 3 zile)
            sickLeave.UnitAllowance = Convert.ToInt32(sickLeave.UnitDays * sickLeave.DailyAllowance * Convert.ToDecimal(sickLeave.Percentage) / percentageBase);
            sickLeave.HealthFundAllowance = Convert.ToInt32(sickLeave.HealthFundDays * sickLeave.DailyAllowance * Convert.ToDecimal(sickLeave.Percentage) / percentageBase);
            sickLeave.AccidentFundAllowance = Convert.ToInt32(sickLeave.AccidentFundDays * sickLeave.DailyAllowance * Convert.ToDecimal(sickLeave.Percentage) / percentageBase);
            sickLeave.SickLeaveAllowance = sickLeave.UnitAllowance + sickLeave.HealthFundAllowance + sickLeave.AccidentFundAllowance;

            return sickLeave;
        }

        /// <summary>
        /// Lists all disease groups, using their Explanation as the display Name.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetDiseaseGroups()
        {
            var diseaseGroups = await _db.LeaveManagementDiseaseGroups.ToListAsync();

            return diseaseGroups
                    .Select(x => new UtilityDTO_Int()
                    {
                        Id = x.Id,
                        Name = x.Explanation
                    }).ToList();
        }
        
        /// <summary>
        /// Inserts a certificate code and returns the Id the save assigns. LeaveTypeId.Value throws
        /// InvalidOperationException when the DTO has no leave type, and a null DiseaseGroupId
        /// becomes 0.
        /// </summary>
        public async Task<int> AddSickLeavesCertificateCodes(int unitId, SickLeavesCertificateCodesDTO sickLeavesCertificateCodesDTO)
        {
            var sickLeavesCertificate = new LeaveManagementSickLeaveCertificateCode()
            {
                Code = sickLeavesCertificateCodesDTO.Code,
                Name = sickLeavesCertificateCodesDTO.Name,
                DiseaseGroupId = Convert.ToInt32(sickLeavesCertificateCodesDTO.DiseaseGroupId),
                MinValue = sickLeavesCertificateCodesDTO.MinValue,
                MaxValue = sickLeavesCertificateCodesDTO.MaxValue,
                LeaveTypeId = sickLeavesCertificateCodesDTO.LeaveTypeId.Value,
                FromDate = Convert.ToDateTime(sickLeavesCertificateCodesDTO.FromDate),
                HasHealthInsuranceTax = sickLeavesCertificateCodesDTO.HasHealthInsuranceTax,
                HasIncomeTax = sickLeavesCertificateCodesDTO.HasIncomeTax,
                HasSocialInsuranceTax = sickLeavesCertificateCodesDTO.HasSocialInsuranceTax
            };
            // ToDate is only set when given, so a code without an end date keeps the entity's
            // default ToDate.
            if (sickLeavesCertificateCodesDTO.ToDate is not null)
            {
                sickLeavesCertificate.ToDate = Convert.ToDateTime(sickLeavesCertificateCodesDTO.ToDate);
            }
            _db.LeaveManagementSickLeaveCertificateCodes.Add(sickLeavesCertificate);
            await _db.Instance.SaveChangesAsync();
            return sickLeavesCertificate.Id;
        }

        /// <summary>
        /// Looks the code up by Id alone, so it must exist. Every field is overwritten from the
        /// DTO, and the DTO is returned as sent.
        /// </summary>
        public async Task<SickLeavesCertificateCodesDTO> EditSickLeavesCertificateCodes(int unitId, SickLeavesCertificateCodesDTO sickLeavesCertificateCodesDTO)
        {
            var sickLeavesCertificateCodes = await _db.LeaveManagementSickLeaveCertificateCodes
                .Where(x => x.Id == sickLeavesCertificateCodesDTO.Id).FirstOrDefaultAsync();
           
            sickLeavesCertificateCodes.Code = sickLeavesCertificateCodesDTO.Code;
            sickLeavesCertificateCodes.Name = sickLeavesCertificateCodesDTO.Name;
            sickLeavesCertificateCodes.DiseaseGroupId = Convert.ToInt32(sickLeavesCertificateCodesDTO.DiseaseGroupId);
            sickLeavesCertificateCodes.MinValue = sickLeavesCertificateCodesDTO.MinValue;
            sickLeavesCertificateCodes.MaxValue = sickLeavesCertificateCodesDTO.MaxValue;
            sickLeavesCertificateCodes.LeaveTypeId = sickLeavesCertificateCodesDTO.LeaveTypeId.Value;
            sickLeavesCertificateCodes.FromDate = Convert.ToDateTime(sickLeavesCertificateCodesDTO.FromDate);
            sickLeavesCertificateCodes.HasHealthInsuranceTax = sickLeavesCertificateCodesDTO.HasHealthInsuranceTax;
            sickLeavesCertificateCodes.HasIncomeTax = sickLeavesCertificateCodesDTO.HasIncomeTax;
            sickLeavesCertificateCodes.HasSocialInsuranceTax = sickLeavesCertificateCodesDTO.HasSocialInsuranceTax;
            // A null ToDate in the DTO keeps the stored end date instead of clearing it.
            if (sickLeavesCertificateCodesDTO.ToDate is not null)
            {
                sickLeavesCertificateCodes.ToDate = Convert.ToDateTime(sickLeavesCertificateCodesDTO.ToDate);
            }

            await _db.Instance.SaveChangesAsync();
            
            return sickLeavesCertificateCodesDTO;
        }

        /// <summary>
        /// Deletes the certificate code by Id and returns false when no such code exists.
        /// </summary>
        public async Task<bool> DeleteSickLeavesCertificateCodes(int sickLeavesCertificateCodesId)
        {
            var sickLeavesCertificateCodes = await _db.LeaveManagementSickLeaveCertificateCodes
                .Where(x => x.Id == sickLeavesCertificateCodesId).FirstOrDefaultAsync();
            
            if (sickLeavesCertificateCodes != null)
            {
                _db.Instance.Entry(sickLeavesCertificateCodes).State = EntityState.Deleted;
                await _db.Instance.SaveChangesAsync();
                return true;
            }
            return false;
        }
    }
}
