/*
 * Stores, reads and prices sick leaves for a unit's employees, and maintains the certificate codes
 * and lookup lists they refer to. Adding a sick leave saves rows in a fixed order, each with its
 * own save, so later rows can use the ids the earlier saves generated. The order is a time-off
 * record, an approved time-off action with its business-day count, the sick leave pointing at that
 * time off, then its monthly contributions. Updates append a new time-off action rather than
 * editing an old one, and deletion removes child rows before their parents. The calculation
 * methods work on a DTO in memory: they total monthly contributions into a daily allowance and
 * split the leave's business days between unit, health fund and accident fund according to the
 * certificate code.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs;
using NorveLin.DTOs.HealthInsurance;
using NorveLin.DTOs.SickLeave;
using NorveLin.DTOs.SickLeavesCertificateCodes;
using NorveLin.DTOs.TimeOff;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    /// <summary>
    /// Every business-day count comes from the time-off service. This class only passes it a date
    /// range and the unit id, so the rules for which days count live there.
    /// </summary>
    public class SickLeaveService : ISickLeaveService
    {
        /// <summary>
        /// Entity sets are read through this context, while every save goes through its Instance.
        /// </summary>
        private readonly IApplicationDbContext _dbContext;
        /// <summary>
        /// Used only to count the business days in a date range for a unit.
        /// </summary>
        private readonly ITimeOffService _timeOffService;
        public SickLeaveService(IApplicationDbContext dbContext, ITimeOffService timeOffService)
        {
            _dbContext = dbContext;
            _timeOffService = timeOffService;
        }
        /// <summary>
        /// Returns all sick leaves of a unit with their lookup rows loaded, each paired with the
        /// employee's person record. Employees are fetched in one query for the distinct ids, so
        /// ten leaves belonging to three employees cost one lookup of three rows rather than ten.
        /// </summary>
        public async Task<IEnumerable<SickLeaveDTO>> GetSickLeaves(int unitId)
        {
            var sickLeaves = await _dbContext.LeaveManagementSickLeaves
                .Include(x => x.EmergencyCode)
                .Include(x => x.PrescriptionPlace)
                .Include(x => x.LeaveType)
                .Include(x => x.ContagiousDiseaseCode)
                .Include(x => x.CertificateCode)
                    .ThenInclude(x => x.DiseaseGroup)
                .Include(x => x.HealthInsuranceFund)
                .Where(x => x.UnitId == unitId).ToListAsync();
            // A unit with no sick leaves returns an empty list at once and skips the employee
            // query.
            if (sickLeaves.Any())
            {
                var employeeIds = sickLeaves.Select(e => e.EmployeeId).Distinct().ToList();
                // User rows are joined to person rows on the person id, and the dictionary is
                // keyed by user id, which is what a sick leave stores as EmployeeId.
                // ToDictionaryAsync throws if the join yields the same user id twice.
                var employees =
                    await (from user in _dbContext.UsersViews
                           join person in _dbContext.PersonsViews on user.PersonId equals person.Id
                           where employeeIds.Contains(user.Id)
                           select new
                           {
                               Id = user.Id,
                               Person = person
                           })
                     .ToDictionaryAsync(x => x.Id, x => x.Person);

                // The indexer throws KeyNotFoundException when a leave's employee has no matching
                // user and person pair. The Select is deferred, so the DTOs are only built when
                // the caller enumerates the result.
                var result = sickLeaves.Select(x => new SickLeaveDTO(x, employees[x.EmployeeId]));
                return result;

            }
            return new List<SickLeaveDTO>();
        }

        /// <summary>
        /// Follows the same shape as GetSickLeaves but filters by employee across all units. The
        /// includes are fewer: the leave type and the prescription place are not loaded here.
        /// </summary>
        public async Task<IEnumerable<SickLeaveDTO>> GetSickLeavesDataSource(int employeeId)
        {
            var sickLeaves = await _dbContext.LeaveManagementSickLeaves
                .Include(x=>x.HealthInsuranceFund)
                .Include(x=>x.CertificateCode)
                    .ThenInclude(x=>x.DiseaseGroup)
                .Include(x => x.EmergencyCode)
                .Include(x => x.ContagiousDiseaseCode)
                .Where(x => x.EmployeeId == employeeId).ToListAsync();
            if (sickLeaves.Any())
            {
                // The join itself has no filter. The id test is the predicate of
                // SingleOrDefaultAsync, which EF turns into the query's where clause. If no user
                // matches, employee is null and building the DTOs throws NullReferenceException.
                var employee =
                 await (from user in _dbContext.UsersViews
                        join person in _dbContext.PersonsViews on user.PersonId equals person.Id
                        select new
                        {
                            Id = user.Id,
                            person
                        })
                 .SingleOrDefaultAsync(entry => entry.Id == employeeId);
                var result = sickLeaves.Select(x => new SickLeaveDTO(x, employee.person));
                return result;
            }
            return new List<SickLeaveDTO>();
        }

        /// <summary>
        /// Creates a sick leave with its time-off records and returns the new sick leave's id. The
        /// time off must be saved first because both the action and the sick leave copy its
        /// generated Id. The sick leave must be saved before its contributions for the same reason.
        /// </summary>
        public async Task<int> AddSickLeave(SickLeaveDTO sickLeaveDTO, int unitId, int userId)
        {
            var timeOff = new LeaveManagementTimeOff
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = sickLeaveDTO.EmployeeId,
            };

            _dbContext.LeaveManagementTimeOffs.Add(timeOff);

            // This save fills timeOff.Id, which the action and the sick leave below both
            // reference.
            await _dbContext.Instance.SaveChangesAsync();

            // The leave type of both the action and the sick leave comes from this certificate
            // code, not from the DTO. A DTO without a CertificateCode throws here, and an id that
            // matches no code leaves certificateCode null, so building the action throws.
            var certificateCode = await _dbContext.LeaveManagementSickLeaveCertificateCodes.FirstOrDefaultAsync(x => x.Id == sickLeaveDTO.CertificateCode.Id);

            // The action starts in the Aprobat status with the leave's own date range. Its
            // BusinessDaysOff is counted by the time-off service over FromDate to ToDate for the
            // unit.
            var timeOffAction = new LeaveManagementTimeOffAction
            {
                CreationDate = DateTime.Now,
                UnitId = unitId,
                UserId = userId,
                StatusId = (short?)TimeOffActionStatus.Aprobat,
                StartDate = sickLeaveDTO.FromDate,
                EndDate = sickLeaveDTO.ToDate,
                BusinessDaysOff = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeaveDTO.FromDate), Convert.ToDateTime(sickLeaveDTO.ToDate), unitId),
                TimeOffId = timeOff.Id,
                TypeId = certificateCode.LeaveTypeId,
            };

            _dbContext.LeaveManagementTimeOffActions.Add(timeOffAction);

            await _dbContext.Instance.SaveChangesAsync();

            // Optional ids stay null when the DTO has no value and are converted otherwise. Day
            // counts and amounts go through Convert.ToInt32, which maps a null to 0 and rounds a
            // decimal to the nearest integer with halves going to the even one, so 12.5 is stored
            // as 12. DailyAllowance alone is kept as a decimal.
            var sickLeave = new LeaveManagementSickLeave
            {
                UnitId = unitId,
                UserId = userId,
                EmployeeId = sickLeaveDTO.EmployeeId,
                LeaveSeries = sickLeaveDTO.LeaveSeries,
                LeaveNumber = Convert.ToInt32(sickLeaveDTO.LeaveNumber),
                LeaveDate = Convert.ToDateTime(sickLeaveDTO.LeaveDate),
                LeaveTypeId = certificateCode.LeaveTypeId,
                ParentId = sickLeaveDTO.InitialLeaveId == null ? null : Convert.ToInt32(sickLeaveDTO.InitialLeaveId),
                CertificateCodeId = sickLeaveDTO.CertificateCode.Id,
                EmergencyCodeId = sickLeaveDTO.EmergencyCodeId == null ? null : Convert.ToInt32(sickLeaveDTO.EmergencyCodeId),
                ContagiousDiseaseCodeId = sickLeaveDTO.ContagiousDiseaseCodeId == null ? null : sickLeaveDTO.ContagiousDiseaseCodeId,
                PrescriptionPlaceId = sickLeaveDTO.PrescriptionPlaceId == null ? null : Convert.ToInt32(sickLeaveDTO.PrescriptionPlaceId),
                FromDate = Convert.ToDateTime(sickLeaveDTO.FromDate),
                ToDate = Convert.ToDateTime(sickLeaveDTO.ToDate),
                SpecializedDoctorOpinionNumber = sickLeaveDTO.SpecializedDoctorOpinionNumber,
                MaternalRiskOpinionNumber = sickLeaveDTO.MaternalRiskOpinionNumber,
                HealthInsuranceFundId = sickLeaveDTO.HealthInsuranceFundId,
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
                TimeOffId = timeOff.Id,

            };
            _dbContext.LeaveManagementSickLeaves.Add(sickLeave);

            await _dbContext.Instance.SaveChangesAsync();

            // Contributions are optional. When present they are all added, then saved in one batch
            // after the sick leave has received its Id.
            if (sickLeaveDTO.MonthlyContributions != null)
            {
                foreach (var monthlyContributionDTO in sickLeaveDTO.MonthlyContributions)
                {
                    var monthlyContribution = new LeaveManagementSickLeaveMonthlyContribution
                    {
                        SickLeaveId = sickLeave.Id,
                        Month = Convert.ToInt32(monthlyContributionDTO.Month),
                        Year = Convert.ToInt32(monthlyContributionDTO.Year),
                        BusinessDays = monthlyContributionDTO.BusinessDays,
                        ContributionDays = monthlyContributionDTO.ContributionDays,
                        MonthlyGrossIncome = monthlyContributionDTO.MonthlyGrossIncome,
                    };
                    _dbContext.LeaveManagementSickLeaveMonthlyContributions.Add(monthlyContribution);
                }
                await _dbContext.Instance.SaveChangesAsync();
            }

            // The Id was set by the save that inserted the sick leave.
            return sickLeave.Id;
        }

        /// <summary>
        /// Loads one sick leave by id in any unit, together with its lookups and monthly
        /// contributions. Returns null when no row has that id.
        /// </summary>
        public async Task<SickLeaveDTO> GetSickLeave(int id)
        {
            var sickLeave = await _dbContext.LeaveManagementSickLeaves
                .Include(x => x.HealthInsuranceFund)
                .Include(x => x.CertificateCode)
                    .ThenInclude(x => x.DiseaseGroup)
                .Include(x => x.EmergencyCode)
                .Include(x => x.ContagiousDiseaseCode)
                .Include(x=>x.LeaveManagementSickLeaveMonthlyContributions)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (sickLeave == null)
            {
                return null;
            }
            // The already loaded EmployeeId acts as a constant in the where clause. A missing
            // employee leaves employee null, so the return line throws, and more than one match
            // makes SingleOrDefaultAsync throw.
            var employee =
                await (from user in _dbContext.UsersViews
                       join person in _dbContext.PersonsViews on user.PersonId equals person.Id
                       where sickLeave.EmployeeId == user.Id
                       select new 
                       {
                           Id = user.Id,
                           person
                       })
                .SingleOrDefaultAsync();
            return new SickLeaveDTO(sickLeave, employee.person);
        }

        /// <summary>
        /// Applies an edited sick leave in three stages: a new time-off action recording the new
        /// dates, an upsert of the monthly contributions, then the sick leave's own fields. The
        /// time off and the sick leave are both looked up within unitId, and each stage is skipped
        /// when its row is not found there. The DTO is returned as received in every case.
        /// </summary>
        public async Task<SickLeaveDTO> UpdateSickLeave(SickLeaveDTO sickLeaveDTO, int unitId, int userId)
        {
            // Read first because both the new action and the sick leave take their leave type from
            // it. If no code has this id, the value is null and whichever of them runs throws.
            var certificateCode = await _dbContext.LeaveManagementSickLeaveCertificateCodes.FirstOrDefaultAsync(x => x.Id == sickLeaveDTO.CertificateCode.Id);

            var timeOff = await _dbContext.LeaveManagementTimeOffs
                .Include(t => t.LeaveManagementTimeOffActions)
                .FirstOrDefaultAsync(t => t.Id == sickLeaveDTO.TimeOffId && t.UnitId == unitId);
            if (timeOff != null)
            {

                // History grows by appending. Earlier actions stay, and this one, marked with a
                // fixed observation text, becomes the newest by CreationDate.
                var timeOffAction = new LeaveManagementTimeOffAction
                {
                    CreationDate = DateTime.Now,
                    UnitId = unitId,
                    UserId = userId,
                    StatusId = (short?)TimeOffActionStatus.Aprobat,
                    StartDate = sickLeaveDTO.FromDate,
                    EndDate = sickLeaveDTO.ToDate,
                    BusinessDaysOff = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeaveDTO.FromDate), Convert.ToDateTime(sickLeaveDTO.ToDate), unitId),
                    TimeOffId = timeOff.Id,
                    TypeId = certificateCode.LeaveTypeId,
                    Observation = "Modificare CM"
                };

                // Adding to the tracked time off's collection is enough for EF to insert the
                // action on the next save.
                timeOff.LeaveManagementTimeOffActions.Add(timeOffAction);

                await _dbContext.Instance.SaveChangesAsync();
            }

            // Scoped to the unit. Both the contribution upsert and the field updates below need
            // this row.
            var sickLeave = await _dbContext.LeaveManagementSickLeaves.FirstOrDefaultAsync(x => x.Id == sickLeaveDTO.Id && x.UnitId == unitId);

            if (sickLeave != null && sickLeaveDTO.MonthlyContributions != null)
            {
                foreach (var item in sickLeaveDTO.MonthlyContributions)
                {
                    // An incoming row is matched by its own Id together with the sick leave's id.
                    // An item with Id 0, or with an id that belongs to another sick leave,
                    // therefore finds nothing. Stored rows missing from the DTO are left
                    // untouched, and each item is saved on its own.
                    var leaveManagementSickLeaveMonthlyContribution = await _dbContext.LeaveManagementSickLeaveMonthlyContributions.FirstOrDefaultAsync(x => x.Id == item.Id && x.SickLeaveId == sickLeaveDTO.Id);
                    if (leaveManagementSickLeaveMonthlyContribution == null)
                    {
                        // A contribution not stored yet is added to the sick leave.
                        leaveManagementSickLeaveMonthlyContribution = new LeaveManagementSickLeaveMonthlyContribution { SickLeaveId = sickLeave.Id };
                        _dbContext.LeaveManagementSickLeaveMonthlyContributions.Add(leaveManagementSickLeaveMonthlyContribution);
                    }
                    // Year and Month are copied as given here, whereas AddSickLeave passes them
                    // through Convert.ToInt32.
                    leaveManagementSickLeaveMonthlyContribution.Year = item.Year;
                    leaveManagementSickLeaveMonthlyContribution.Month = item.Month;
                    leaveManagementSickLeaveMonthlyContribution.BusinessDays = item.BusinessDays;
                    leaveManagementSickLeaveMonthlyContribution.ContributionDays = item.ContributionDays;
                    leaveManagementSickLeaveMonthlyContribution.MonthlyGrossIncome = item.MonthlyGrossIncome;
                    await _dbContext.Instance.SaveChangesAsync();
                }
            }

            if (sickLeave != null)
            {
                var lastTimeOffAction = await _dbContext.LeaveManagementTimeOffActions.Where(x => x.TimeOffId == sickLeave.TimeOffId).OrderByDescending(x => x.CreationDate).FirstOrDefaultAsync();
                sickLeave.LeaveSeries = sickLeaveDTO.LeaveSeries;
                sickLeave.LeaveNumber = Convert.ToInt32(sickLeaveDTO.LeaveNumber);
                sickLeave.LeaveDate = Convert.ToDateTime(sickLeaveDTO.LeaveDate);
                // ParentId, ContagiousDiseaseCodeId and HealthInsuranceFundId treat zero or a
                // negative value as no value and store null. For example, InitialLeaveId 0 clears
                // the parent link. AddSickLeave applies only the null test to these fields.
                sickLeave.ParentId = sickLeaveDTO.InitialLeaveId == null || sickLeaveDTO.InitialLeaveId <= 0 ? null : Convert.ToInt32(sickLeaveDTO.InitialLeaveId);
                // The certificate code and the leave type change together, so the stored leave
                // type follows the chosen code.
                sickLeave.CertificateCodeId = sickLeaveDTO.CertificateCode.Id;
                sickLeave.LeaveTypeId = certificateCode.LeaveTypeId;
                sickLeave.EmergencyCodeId = sickLeaveDTO.EmergencyCodeId == null ? null : sickLeaveDTO.EmergencyCodeId;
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
                // The day counts and amounts are copied from the DTO as sent and nothing is
                // recalculated here, so the stored figures are whatever the DTO carries.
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
            // Commits the sick leave's field changes. When the sick leave was not found, this save
            // has nothing of its own to write.
            await _dbContext.Instance.SaveChangesAsync();

            return sickLeaveDTO;
        }

        /// <summary>
        /// Deletes a sick leave of the unit along with its contributions, its time off and all of
        /// that time off's actions. Returns false only when the unit has no sick leave with that
        /// id. Contributions go first, then the actions, then the time off, then the sick leave,
        /// each in its own save.
        /// </summary>
        public async Task<bool> DeleteSickLeave(int id, int unitId)
        {

            var sickLeave = await _dbContext.LeaveManagementSickLeaves.Where(x => x.Id == id && x.UnitId == unitId).FirstOrDefaultAsync();
            if (sickLeave == null)
            {
                return false;
            }

            var sickLeaveMonthlyContributions = await _dbContext.LeaveManagementSickLeaveMonthlyContributions.Where(x => x.SickLeaveId == id).ToListAsync();
            // With no contributions the list is empty and RemoveRange removes nothing.
            if (sickLeaveMonthlyContributions != null)
            {
                _dbContext.LeaveManagementSickLeaveMonthlyContributions.RemoveRange(sickLeaveMonthlyContributions);
                await _dbContext.Instance.SaveChangesAsync();
            }
            // The time off is matched on the unit as well. If it is not found, only the
            // contributions and the sick leave are deleted.
            var timeOff = await _dbContext.LeaveManagementTimeOffs.FirstOrDefaultAsync(t => t.Id == sickLeave.TimeOffId && t.UnitId == unitId);
            if (timeOff != null)
            {
                // Every action of the time off is loaded and removed, including those appended by
                // earlier updates.
                var timeOffActions = await _dbContext.LeaveManagementTimeOffActions.Where(x => x.TimeOffId == timeOff.Id)
                    .ToListAsync();
                _dbContext.LeaveManagementTimeOffActions.RemoveRange(timeOffActions);

                await _dbContext.Instance.SaveChangesAsync();

                // Marking the tracked entity Deleted removes it on the next save. The time off
                // gets its own save after its actions are gone.
                _dbContext.Instance.Entry(timeOff).State = EntityState.Deleted;

                await _dbContext.Instance.SaveChangesAsync();
            }

            _dbContext.Instance.Entry(sickLeave).State = EntityState.Deleted;
            await _dbContext.Instance.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Lists sick leaves for a picker as an id plus the series and number joined by a space, so
        /// leave 17 of series AB shows as "AB 17". An id of 0 means every employee of the unit.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetEmployeeSickLeaves(int id, int unitId)
        {
             List<LeaveManagementSickLeave> sickleaves = new List<LeaveManagementSickLeave>();

           
                if (id == 0)
                {
                    sickleaves = await _dbContext.LeaveManagementSickLeaves.Where(x => x.UnitId == unitId).ToListAsync();
                }
                else
                {
                    sickleaves = await _dbContext.LeaveManagementSickLeaves.Where(x => x.EmployeeId == id && x.UnitId == unitId).ToListAsync();
                }
            

            return sickleaves.Select(x => new UtilityDTO_Int
            {
                Id = x.Id,
                Name = x.LeaveSeries + " " + x.LeaveNumber
            }).ToList();
        }

        /// <summary>
        /// Lists every certificate code with its id, code and name, with no unit filter.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Ext<int>>> GetCertificateCodes()
        {
            var certificateCodes = await _dbContext.LeaveManagementSickLeaveCertificateCodes.ToListAsync();
            return certificateCodes.Select(x => new UtilityDTO_Ext<int>
            {
                Id = x.Id,
                Code = x.Code,
                Name = x.Name
            });
        }

        /// <summary>
        /// Maps every stored certificate code to its full DTO.
        /// </summary>
        public async Task<IEnumerable<SickLeavesCertificateCodesDTO>> GetCertificateCodesDataSource(int unitId)
        {
            var sickLeavesCertificateCodesDTOs = new List<SickLeavesCertificateCodesDTO>();

            var sickLeavesCertificateCodes = await _dbContext.LeaveManagementSickLeaveCertificateCodes.ToListAsync();
            foreach (var sickLeavesCertificateCode in sickLeavesCertificateCodes)
            {
                var sickLeavesCertificateCodesDTO = new SickLeavesCertificateCodesDTO(sickLeavesCertificateCode);
                sickLeavesCertificateCodesDTOs.Add(sickLeavesCertificateCodesDTO);
            }
            return sickLeavesCertificateCodesDTOs;
        }

        /// <summary>
        /// Returns null when no certificate code has the id.
        /// </summary>
        public async Task<SickLeavesCertificateCodesDTO> GetCertificateCode(int id)
        {
            var sickLeavesCertificateCode = await _dbContext.LeaveManagementSickLeaveCertificateCodes.Where(x => x.Id == id)
                .FirstOrDefaultAsync();
            if (sickLeavesCertificateCode == null)
            {
                return null;
            }

            return new SickLeavesCertificateCodesDTO(sickLeavesCertificateCode);
        }

        /// <summary>
        /// Lists all prescription places as id and name pairs.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetPrescriptionPlaces()
        {
            var prescriptionPlaces = await _dbContext.LeaveManagementPrescriptionPlaces.ToListAsync();
            var result = prescriptionPlaces.Select(x => new UtilityDTO_Int
            {
                Id = x.Id,
                Name = x.Name
            }).ToList();

            return result;
        }
        /// <summary>
        /// Lists all health insurance funds with their code as well as their name.
        /// </summary>
        public async Task<IEnumerable<HealthInsuranceDTO>> GetHealthInsuranceFunds()
        {
            var healthInsuranceFunds = await _dbContext.LeaveManagementHealthInsuranceFunds.ToListAsync();
            var result = healthInsuranceFunds.Select(x => new HealthInsuranceDTO
            {
                Id = x.Id,
                Name = x.Name,
                Code = x.Code
            }).ToList();

            return result;
        }
        /// <summary>
        /// Lists all emergency codes as id and name pairs.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetEmergencys()
        {
            var emergencies = await _dbContext.LeaveManagementEmergencies.ToListAsync();
            var result = emergencies.Select(x => new UtilityDTO_Int
            {
                Id = x.Id,
                Name = x.Name
            }).ToList();

            return result;
        }

        /// <summary>
        /// Offers the employee's sick leaves in the unit that can act as an initial leave. Only
        /// leaves without a parent qualify, and sickLeaveId itself is excluded so a leave cannot be
        /// chosen as its own initial leave.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetInitialSickLeaves(int employeeId, int sickLeaveId, int unitId)
        {
            var sickLeaves = await _dbContext.LeaveManagementSickLeaves.Where(x => x.EmployeeId == employeeId && x.Id != sickLeaveId && x.UnitId == unitId && x.ParentId == null).ToListAsync();

            List<UtilityDTO_Int> result = new List<UtilityDTO_Int>();

            if (sickLeaves != null)
            {
                foreach (var sickLeave in sickLeaves)
                {
                    if (sickLeave != null)
                    {
                        // The name joins series, number and date with " | ". The date format has a
                        // leading space and a full month name, which follows the current culture.
                        UtilityDTO_Int utility = new UtilityDTO_Int()
                        {
                            Id = sickLeave.Id,
                            Name = sickLeave.LeaveSeries + " | " + sickLeave.LeaveNumber + " | " + sickLeave.LeaveDate.ToString(" dd MMMM yyyy")
                        };
                        result.Add(utility);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Without monthly contributions, the six months before FromDate's month are listed with
        /// their business days as contribution days and no income; then the allowance is worked
        /// out from them.
        /// </summary>
        public async Task<SickLeaveDTO> GetSickLeaveCalculationBase(SickLeaveDTO sickLeave, int unitId)
        {
            // A list supplied by the caller is kept as it is. Only a null or empty list is
            // replaced.
            if (sickLeave.MonthlyContributions == null || sickLeave.MonthlyContributions.Count == 0)
            {
                // Example: a FromDate of 15 March gives firstOfMonth as 1 March. The loop, with i
                // going from 6 down to 1, then yields September through February in ascending
                // order.
                var firstOfMonth = new DateTime(Convert.ToDateTime(sickLeave.FromDate).Year, Convert.ToDateTime(sickLeave.FromDate).Month, 1);
                sickLeave.MonthlyContributions = new List<MonthlyContributionDTO>();
                for (int i = 6; i >= 1; i--)
                {
                    var month = firstOfMonth.AddMonths(-i);
                    // Each range runs from the month's first day to its last, for example 1 to 28
                    // February in a non-leap year.
                    var businessDays = await _timeOffService.GetNumberOfBusinessDaysOff(month, month.AddMonths(1).AddDays(-1), unitId);
                    sickLeave.MonthlyContributions.Add(new MonthlyContributionDTO
                    {
                        Year = month.Year,
                        Month = month.Month,
                        BusinessDays = businessDays,
                        ContributionDays = businessDays,
                        MonthlyGrossIncome = 0
                    });
                }
            }
            // The shared recalculation then fills in all totals and allowances. With every income
            // at 0, the daily allowance it computes is 0.
            return await GetReCalculationMonthlyContributions(sickLeave, unitId);
        }

        /// <summary>
        /// Recomputes the allowances from totals already on the DTO instead of summing monthly
        /// contributions. It also keeps the caller's UnitDays, HealthFundDays and AccidentFundDays
        /// rather than deriving them from the certificate code. Example: 9000 income over 60
        /// contribution days gives 150.00 a day. Then 3 unit days at 75 percent give 3 × 150 × 75 /
        /// 100 = 337.5, which Convert.ToInt32 rounds to 338.
        /// </summary>
        public async Task<SickLeaveDTO> GetSickLeaveReCalculationBase(SickLeaveDTO sickLeave, int unitId)
        {
            int percentageBase = 100;

            // Rounded to two decimals, with Math.Round sending midpoints to the even digit. Zero
            // contribution days give 0 instead of a division by zero.
            sickLeave.DailyAllowance = Math.Round((Convert.ToInt32(sickLeave.TotalContributionDays) == 0) ? 0 :
                Convert.ToDecimal(sickLeave.TotalGrossIncome) / Convert.ToInt32(sickLeave.TotalContributionDays), 2);

            // A CertificateCode id that matches no row leaves this null, and reading LeaveTypeId
            // below throws.
            var certificateCode = await _dbContext.LeaveManagementSickLeaveCertificateCodes.FirstOrDefaultAsync(x => x.Id == sickLeave.CertificateCode.Id);

            // Both end days count: a leave from the 1st to the 10th differs by 9 days, plus 1
            // makes 10 calendar days.
            sickLeave.SickLeaveCalendarDays = Convert.ToInt32((Convert.ToDateTime(sickLeave.ToDate) - Convert.ToDateTime(sickLeave.FromDate)).TotalDays) + 1;
            sickLeave.SickLeaveBusinessDays = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeave.FromDate), Convert.ToDateTime(sickLeave.ToDate), unitId);
            sickLeave.LeaveTypeId = certificateCode.LeaveTypeId;

            sickLeave.UnitAllowance = Convert.ToInt32(((sickLeave.UnitDays * sickLeave.DailyAllowance) * sickLeave.Percentage) / percentageBase);
            sickLeave.HealthFundAllowance = Convert.ToInt32(((sickLeave.HealthFundDays * sickLeave.DailyAllowance) * sickLeave.Percentage) / percentageBase);
            sickLeave.AccidentFundAllowance = Convert.ToInt32(((sickLeave.AccidentFundDays * sickLeave.DailyAllowance) * sickLeave.Percentage) / percentageBase);

            sickLeave.SickLeaveAllowance = sickLeave.UnitAllowance + sickLeave.HealthFundAllowance +
                                           sickLeave.AccidentFundAllowance;

            return sickLeave;
        }

        /// <summary>
        /// Rebuilds every derived figure on the DTO from its monthly contributions, its dates and
        /// its certificate code, and returns the same instance. All totals and day splits are
        /// zeroed first, so values from an earlier run do not carry over. A certificate code
        /// outside the groups tested below leaves all three day counts at 0, and so every allowance
        /// at 0.
        /// </summary>
        public async Task<SickLeaveDTO> GetReCalculationMonthlyContributions(SickLeaveDTO sickLeave, int unitId)
        {
            int percentageBase = 100;

            sickLeave.ReadOnly = false;
            sickLeave.TotalGrossIncome = 0;
            sickLeave.TotalContributionDays = 0;
            sickLeave.DailyAllowance = 0;    
            sickLeave.UnitDays = 0;
            sickLeave.HealthFundDays = 0;    
            sickLeave.AccidentFundDays = 0;
            sickLeave.UnitAllowance = 0;
            sickLeave.HealthFundAllowance = 0;
            sickLeave.AccidentFundAllowance = 0;      

            // The list must not be null, and GetSickLeaveCalculationBase fills it before calling.
            // Zero or negative days and incomes are skipped, so a month entered with −5 days does
            // not lower the total. Months with 20, 21 and 0 contribution days total 41.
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
            

            // Example: 12300 over 123 days gives 100.00, and 1000 over 3 days gives 333.33.
            sickLeave.DailyAllowance = Math.Round((Convert.ToInt32(sickLeave.TotalContributionDays) == 0) ? 0 :
                Convert.ToDecimal(sickLeave.TotalGrossIncome) / Convert.ToInt32(sickLeave.TotalContributionDays), 2);

            // This must resolve, because Code and LeaveTypeId are read below without a null check.
            var certificateCode = await _dbContext.LeaveManagementSickLeaveCertificateCodes.FirstOrDefaultAsync(x => x.Id == sickLeave.CertificateCode.Id); 

            sickLeave.SickLeaveCalendarDays = Convert.ToInt32((Convert.ToDateTime(sickLeave.ToDate) - Convert.ToDateTime(sickLeave.FromDate)).TotalDays) + 1;

            sickLeave.SickLeaveBusinessDays = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeave.FromDate), Convert.ToDateTime(sickLeave.ToDate), unitId);
      
            // This if has no braces, so it governs the whole if/else that follows it.
            if (certificateCode.Code == "01" ||
                certificateCode.Code == "05" || certificateCode.Code == "06" ||
                certificateCode.Code == "12" || certificateCode.Code == "13" ||
                certificateCode.Code == "14" || certificateCode.Code == "16")

                if (sickLeave.InitialLeaveId > 0)
                {
                    // The initial leave must exist in the same unit, because a null result throws
                    // on the next line. With an initial leave, the unit's share depends on how
                    // many calendar days that earlier leave lasted.
                    var initialSickLeave = await _dbContext.LeaveManagementSickLeaves.FirstOrDefaultAsync(x => x.UnitId == unitId && x.Id == sickLeave.InitialLeaveId);

                    // Example: 8 business days and an initial leave of 3 calendar days give
                    // UnitDays 8 − 3 = 5 and HealthFundDays 8 − 5 = 3. An initial leave of 5 days
                    // or more sends every business day to the health fund.
                    if (initialSickLeave.SickLeaveCalendarDays < 5)
                    {
                        sickLeave.UnitDays = (sickLeave.SickLeaveBusinessDays - initialSickLeave.SickLeaveCalendarDays);
                        sickLeave.HealthFundDays = (sickLeave.SickLeaveBusinessDays - sickLeave.UnitDays);
                    }
                    else
                    {
                        sickLeave.UnitDays = 0;
                        sickLeave.HealthFundDays = sickLeave.SickLeaveBusinessDays;
                    }
                }
                else
                {
                    // A leave longer than five calendar days gives the unit the business days
                    // among its first five calendar days, and the rest go to the health fund.
                    // Example: a 10-day leave from Monday has Monday to Friday as 5 unit days. If
                    // the service counts 8 business days in all, the health fund gets 3.
                    if (sickLeave.SickLeaveCalendarDays > 5)
                    {
                        sickLeave.UnitDays = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeave.FromDate), Convert.ToDateTime(sickLeave.FromDate).AddDays(4), unitId);
                        sickLeave.HealthFundDays = (sickLeave.SickLeaveBusinessDays - sickLeave.UnitDays);
                    }
                    else
                    {
                        // Five calendar days or fewer all belong to the unit, and HealthFundDays
                        // keeps the 0 from the reset.
                        sickLeave.UnitDays = sickLeave.SickLeaveBusinessDays;
                    }
                }

            // For these codes the health fund takes every business day, and the unit share keeps
            // its zeroed value.
            if (certificateCode.Code == "07" || certificateCode.Code == "08" || certificateCode.Code == "09" ||
               certificateCode.Code == "10" || certificateCode.Code == "15" || certificateCode.Code == "17" ||
               certificateCode.Code == "51" || certificateCode.Code == "91" || certificateCode.Code == "92")
            {
                sickLeave.HealthFundDays = sickLeave.SickLeaveBusinessDays;
            }
            // This uses the same kind of split as the five-day rule, but over three calendar days,
            // with the remainder going to the accident fund. Example: seven days from Wednesday to
            // Tuesday give Wednesday to Friday as 3 unit days. With 5 business days in all, the
            // accident fund gets 2.
            if (certificateCode.Code == "02" || certificateCode.Code == "03" || certificateCode.Code == "04")
            {
                if (sickLeave.SickLeaveCalendarDays > 3)
                {
                    sickLeave.UnitDays = await _timeOffService.GetNumberOfBusinessDaysOff(Convert.ToDateTime(sickLeave.FromDate), Convert.ToDateTime(sickLeave.FromDate).AddDays(2), unitId);
                    sickLeave.AccidentFundDays = sickLeave.SickLeaveBusinessDays - sickLeave.UnitDays;
                }
                else
                {
                    // The unit pays a work accident's first three days, so a leave that short is all the unit's.
                    sickLeave.UnitDays = sickLeave.SickLeaveBusinessDays;
                }
            }

            sickLeave.LeaveTypeId = certificateCode.LeaveTypeId;
            // Each allowance is days × daily allowance × percentage / 100, converted to int by
            // rounding to the nearest value with halves to even. Example: 4 days at 150.25 and 80
            // percent give 480.8, which is stored as 481.
            sickLeave.UnitAllowance = Convert.ToInt32(
                (((Convert.ToDecimal(sickLeave.UnitDays) * sickLeave.DailyAllowance) * Convert.ToDecimal(sickLeave.Percentage)) / percentageBase));
            sickLeave.HealthFundAllowance = Convert.ToInt32(
                (((Convert.ToDecimal(sickLeave.HealthFundDays) * sickLeave.DailyAllowance) * Convert.ToDecimal(sickLeave.Percentage)) / percentageBase));
            sickLeave.AccidentFundAllowance = Convert.ToInt32(
                (((Convert.ToDecimal(sickLeave.AccidentFundDays) * sickLeave.DailyAllowance) * Convert.ToDecimal(sickLeave.Percentage)) / percentageBase));

            // The total adds parts that were each rounded already, so it can differ slightly from
            // rounding the unsplit amount once.
            sickLeave.SickLeaveAllowance = sickLeave.UnitAllowance + sickLeave.HealthFundAllowance +
                                           sickLeave.AccidentFundAllowance;

            return sickLeave;
        }

        /// <summary>
        /// The group's Explanation serves as the display name.
        /// </summary>
        public async Task<IEnumerable<UtilityDTO_Int>> GetDiseaseGroups()
        {
            var diseaseGroups = await _dbContext.LeaveManagementDiseaseGroups.ToListAsync();
            var result = diseaseGroups.Select(x => new UtilityDTO_Int
            {
                Id = x.Id,
                Name = x.Explanation
            }).ToList();

            return result;
        }

        /// <summary>
        /// Creates a certificate code from the DTO and returns its generated id. LeaveTypeId.Value
        /// throws when the DTO has no leave type, and a null DiseaseGroupId becomes 0 through
        /// Convert.ToInt32.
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
                HasSocialInsuranceTax = sickLeavesCertificateCodesDTO.HasSocialInsuranceTax,

            };
            // ToDate is set only when the DTO gives one. Otherwise the entity keeps its default.
            if (sickLeavesCertificateCodesDTO.ToDate.HasValue)
            {
                sickLeavesCertificate.ToDate = Convert.ToDateTime(sickLeavesCertificateCodesDTO.ToDate);
            }

            _dbContext.LeaveManagementSickLeaveCertificateCodes.Add(sickLeavesCertificate);

            await _dbContext.Instance.SaveChangesAsync();

            return sickLeavesCertificate.Id;
        }

        /// <summary>
        /// Overwrites the editable fields of an existing code and returns the DTO as sent, or null
        /// when no code has that id. LeaveTypeId.Value throws when the DTO has no leave type.
        /// </summary>
        public async Task<SickLeavesCertificateCodesDTO> EditSickLeavesCertificateCodes(int unitId, SickLeavesCertificateCodesDTO sickLeavesCertificateCodesDTO)
        {
            var sickLeavesCertificate = await _dbContext.LeaveManagementSickLeaveCertificateCodes.Where(x => x.Id == sickLeavesCertificateCodesDTO.Id).FirstOrDefaultAsync();
            if (sickLeavesCertificate == null)
            {
                return null;
            }

            sickLeavesCertificate.Code = sickLeavesCertificateCodesDTO.Code;
            sickLeavesCertificate.Name = sickLeavesCertificateCodesDTO.Name;
            sickLeavesCertificate.DiseaseGroupId = Convert.ToInt32(sickLeavesCertificateCodesDTO.DiseaseGroupId);
            sickLeavesCertificate.MinValue = sickLeavesCertificateCodesDTO.MinValue;
            sickLeavesCertificate.MaxValue = sickLeavesCertificateCodesDTO.MaxValue;
            sickLeavesCertificate.LeaveTypeId = sickLeavesCertificateCodesDTO.LeaveTypeId.Value;
            sickLeavesCertificate.FromDate = Convert.ToDateTime(sickLeavesCertificateCodesDTO.FromDate);
            sickLeavesCertificate.HasHealthInsuranceTax = sickLeavesCertificateCodesDTO.HasHealthInsuranceTax;
            sickLeavesCertificate.HasIncomeTax = sickLeavesCertificateCodesDTO.HasIncomeTax;
            sickLeavesCertificate.HasSocialInsuranceTax = sickLeavesCertificateCodesDTO.HasSocialInsuranceTax;

            // A null ToDate leaves the stored end date as it was, so this method cannot clear an
            // end date once it has been set.
            if (sickLeavesCertificateCodesDTO.ToDate.HasValue)
            {
                sickLeavesCertificate.ToDate = Convert.ToDateTime(sickLeavesCertificateCodesDTO.ToDate);
            }

            await _dbContext.Instance.SaveChangesAsync();

            return sickLeavesCertificateCodesDTO;
        }

        /// <summary>
        /// Deletes a certificate code by id and returns false when none exists. Sick leaves and
        /// actions that reference the code are not touched here, so deleting a code still in use
        /// depends on the database's foreign key rules.
        /// </summary>
        public async Task<bool> DeleteSickLeavesCertificateCodes(int sickLeavesCertificateCodesId)
        {
            var sickLeavesCertificate = await _dbContext.LeaveManagementSickLeaveCertificateCodes.Where(x => x.Id == sickLeavesCertificateCodesId).FirstOrDefaultAsync();
            if (sickLeavesCertificate != null)
            {
                _dbContext.Instance.Entry(sickLeavesCertificate).State = EntityState.Deleted;

                await _dbContext.Instance.SaveChangesAsync();
                return true;
            }
            return false;
        }
    }
}
