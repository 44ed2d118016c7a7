/*
 * Manages each unit's national holidays and their per-language translations through the shared
 * database context. Holidays can be seeded by copying unit 1's entries, read back as a
 * HolidayConfig with nested translation DTOs, and written back in one call that applies deletions,
 * inserts and edits from that same shape. GetNationalHolidays reuses GetHolidayConfig to filter
 * dates, and UpdateLastYearsHolidays rolls the previous year's entries forward. Most methods limit
 * their queries by UnitId, and each write method ends by calling SaveChangesAsync on the context's
 * Instance.
 */
using Microsoft.EntityFrameworkCore;
using SynoRel.DTOs;
using SynoRel.DTOs.HolidayConfig;
using SynoRel.Interfaces;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;

namespace SynoRel.Services
{
    public class ConfigHolidayService: IConfigHolidayService
    {
        private readonly IApplicationDbContext _context;

        public ConfigHolidayService(IApplicationDbContext dbContext) => _context = dbContext;

        /// <summary>
        /// Copies every holiday of unit 1 into unitId, skipping any whose Year, Date and Name
        /// already match an entry of the target unit, so a second call adds nothing. Calling it
        /// with unitId 1 also adds nothing, because every source row matches itself. Comments are
        /// not copied. Rows are only queued with Add and are written by the single save after the
        /// loop. It returns true whenever no exception is thrown.
        /// </summary>
        public async Task<bool> AddHolidaysFromBaseUnit(int unitId)
        {
            var baseHolidays = await _context.LeaveManagementNationalHolidays
                .Where(h => h.UnitId == 1)
                .ToListAsync();

            foreach (var elem in baseHolidays)
            {
                //we must check if the entry already exists
                var checkEntry = await _context.LeaveManagementNationalHolidays.FirstOrDefaultAsync(e => e.UnitId == unitId && e.Year == elem.Year
                                                                                            && e.Date == elem.Date && e.Name == elem.Name);

                if (checkEntry == null)
                {
                    //create a new one to the inserted unit
                    var newEntry = new LeaveManagementNationalHoliday
                    {
                        UnitId = unitId,
                        Year = elem.Year,
                        Date = elem.Date,
                        Name = elem.Name,
                        Comments = null
                    };

                    _context.LeaveManagementNationalHolidays.Add(newEntry);
                }
            }
            await _context.Instance.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Builds the editable view of a unit's holidays. Each holiday becomes a HolidayDTO with
        /// its translations projected to GeneralTranslationDTO. DeletedHolidays and each
        /// DeletedTranslations start empty, so the client can fill them before passing the object
        /// to UpdateHolidayConfig. A unit with no holidays yields an empty Holidays list.
        /// </summary>
        public async Task<HolidayConfig> GetHolidayConfig(int unitId)
        {
            var config = new HolidayConfig
            {
                UnitId = unitId,
                DeletedHolidays = new List<int>(),
                Holidays = await _context.LeaveManagementNationalHolidays.Include(i => i.LeaveManagementNationalHolidayTranslations)
                        .Where(h => h.UnitId == unitId).Select(nh => new HolidayDTO
                        {
                            Id = nh.Id,
                            Name = nh.Name,
                            Date = nh.Date,
                            Description = nh.Comments,
                            DeletedTranslations = new List<int>(),
                            UnitId = unitId,
                            Translations = nh.LeaveManagementNationalHolidayTranslations.Where(nht => nht.HolidayId == nh.Id).Select(nht => new GeneralTranslationDTO
                            {
                                Id = nht.Id,
                                LanguageId = nht.LanguageId,
                                ParentId = nh.Id,
                                Translation = nht.Translation
                            }).ToList()
                        }).ToListAsync()
            };

            return config;
        }

        /// <summary>
        /// Returns the dates of the unit's holidays that lie between from and until, with both ends
        /// inclusive. For example, from 1 Jan until 6 Jan 00:00 includes a holiday dated 6 Jan
        /// 00:00, but not one stored with a later time on 6 Jan. The filter runs in memory, after
        /// the full config with its translations has been loaded.
        /// </summary>
        public async Task<List<DateTime>> GetNationalHolidays(DateTime from, DateTime until, int unitId)
        {
            var holidayConfig = await GetHolidayConfig(unitId);
            if (holidayConfig?.Holidays == null || holidayConfig.Holidays.Count == 0)
            {
                return new List<DateTime>();
            }
            return holidayConfig.Holidays.Where(h => h.Date >= from && h.Date <= until).Select(h => h.Date).ToList();
        }

        /// <summary>
        /// Applies a HolidayConfig in three stages: deletions first, then inserts for entries with
        /// Id 0, then edits for existing Ids. Every lookup is limited to config.UnitId, so ids
        /// belonging to another unit are left untouched. It returns true whenever no exception is
        /// thrown.
        /// </summary>
        public async Task<bool> UpdateHolidayConfig(HolidayConfig config)
        {
            // These rows are loaded once, so deletion ids can be checked against the unit's own
            // holidays without a query per id.
            var holidays = await _context.LeaveManagementNationalHolidays.Where(h => h.UnitId == config.UnitId).ToListAsync();
            
            //delete the holidays that need to be deleted.
            if (config.DeletedHolidays != null && config.DeletedHolidays.Count > 0)
            {
                foreach (var item in config.DeletedHolidays)
                {
                    var exists = holidays.FirstOrDefault(h => h.Id == item);
                    if (exists is not null)
                    {
                        // Translations are removed together with their holiday, so no translation
                        // keeps the HolidayId of a removed holiday.
                        var translations = await _context.LeaveManagementNationalHolidayTranslations.Where(h => h.HolidayId == exists.Id).ToListAsync();
                        if (translations is not null && translations.Count > 0)
                        {
                            foreach (var translation in translations)
                            {
                                _context.LeaveManagementNationalHolidayTranslations.Remove(translation);
                            }
                        }
                        _context.LeaveManagementNationalHolidays.Remove(exists);
                    }
                }
                // Deletions are committed here as their own save, before any insert or edit is
                // processed.
                await _context.Instance.SaveChangesAsync();
               
            }
            //modify or insert
            if (config.Holidays != null && config.Holidays.Count > 0)
            {
                foreach (var holiday in config.Holidays)
                {
                    //add a new holiday on the database
                    if (holiday.Id == 0)
                    {
                        var newHoliday = new LeaveManagementNationalHoliday
                        {
                            Name = holiday.Name,
                            Date = holiday.Date,
                            Year = holiday.Date.Year,
                            Comments = holiday.Description,
                            UnitId = config.UnitId,
                        };
                        _context.LeaveManagementNationalHolidays.Add(newHoliday);
                        // The holiday is saved immediately so that the database assigns
                        // newHoliday.Id, which the translations below need as their HolidayId.
                        // This costs one save per new holiday.
                        await _context.Instance.SaveChangesAsync();

                        //add the translations to the new holiday
                        if (holiday.Translations is not null && holiday.Translations.Count > 0)
                        {
                            foreach (var item in holiday.Translations)
                            {
                                // For a new holiday, translation ids from the DTO are ignored and
                                // every entry is inserted.
                                var newHolidayTranslation = new LeaveManagementNationalHolidayTranslation
                                {
                                    LanguageId = item.LanguageId,
                                    HolidayId = newHoliday.Id,
                                    Translation = item.Translation
                                };
                                _context.LeaveManagementNationalHolidayTranslations.Add(newHolidayTranslation);
                            }
                        }

                    } else
                    {
                        //in this condition we update the holiday
                        var currentHoliday = await _context.LeaveManagementNationalHolidays
                            .FirstOrDefaultAsync(h => h.Id == holiday.Id && h.UnitId == config.UnitId);

                        //update its translations
                        if (currentHoliday is not null)
                        {
                            // A holiday not found for this unit is skipped together with its
                            // translations. Year is recomputed from the new date so the two stay
                            // consistent; for example, moving a holiday to 2025-01-06 sets Year to
                            // 2025.
                            currentHoliday.Date = holiday.Date;
                            currentHoliday.Year = holiday.Date.Year;
                            currentHoliday.Name = holiday.Name;
                            currentHoliday.Comments = holiday.Description;
                            //delete those which are on the deleted translations
                            if (holiday.DeletedTranslations is not null && holiday.DeletedTranslations.Count > 0)
                            {
                                foreach (var item in holiday.DeletedTranslations)
                                {
                                    // Only translations that belong to this holiday are removed;
                                    // ids of other holidays' translations are ignored.
                                    var translation = await _context.LeaveManagementNationalHolidayTranslations.FirstOrDefaultAsync(h => h.Id == item && h.HolidayId == currentHoliday.Id);
                                    
                                    if (translation is not null)
                                    {
                                        _context.LeaveManagementNationalHolidayTranslations.Remove(translation);
                                    }
                                }
                            }
                            //update the translations
                            if (holiday.Translations is not null && holiday.Translations.Count > 0)
                            {
                                foreach(var item in holiday.Translations)
                                {
                                    // A translation is matched by both Id and holiday. An entry
                                    // with Id 0, or with an id that is not this holiday's, is
                                    // inserted as a new row. On a match only the text changes and
                                    // the LanguageId is kept.
                                    var translation = await _context.LeaveManagementNationalHolidayTranslations.FirstOrDefaultAsync(h => h.Id == item.Id && h.HolidayId == currentHoliday.Id);
                                    if (translation is not null)
                                    {
                                        translation.Translation = item.Translation;
                                    }
                                    else
                                    {
                                        var newHolidayTranslation = new LeaveManagementNationalHolidayTranslation
                                        {
                                            LanguageId = item.LanguageId,
                                            HolidayId = currentHoliday.Id,
                                            Translation = item.Translation
                                        };
                                        _context.LeaveManagementNationalHolidayTranslations.Add(newHolidayTranslation);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Commits the edits and every translation queued above, including those for newly
            // inserted holidays.
            await _context.Instance.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Moves every holiday of the unit whose Year is the year before the current one into the
        /// current year. It adds one to Year and rebuilds Date with the same month and day at
        /// midnight. For example, run in 2025, a holiday with Year 2024 dated 2024-12-25 becomes
        /// Year 2025, dated 2025-12-25. Rows are shifted in place rather than copied.
        /// </summary>
        public async Task<bool> UpdateLastYearsHolidays(int unitId)
        {
            var current_year = DateTime.Now.Year;

            var national_holidays = await _context.LeaveManagementNationalHolidays
                .Where(nh => nh.UnitId == unitId && nh.Year == current_year - 1).ToListAsync();

            foreach (var elem in national_holidays)
            {

                elem.Year = elem.Year + 1;
                // A 29 February falls on 28 February in a year that has no leap day.
                elem.Date = new DateTime((int)elem.Year, elem.Date.Month, Math.Min(elem.Date.Day, DateTime.DaysInMonth((int)elem.Year, elem.Date.Month)));

                _context.LeaveManagementNationalHolidays.Update(elem);
            }
            await _context.Instance.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Returns true when a holiday with this id exists in any unit, and false otherwise;
        /// neither the unit nor the translations are checked.
        /// </summary>
        public async Task<bool> ValidateHolidayDelete(int id)
        {
            var holiday = await _context.LeaveManagementNationalHolidays.FirstOrDefaultAsync(h => h.Id == id);
            if (holiday is null)
            {
                return false;
            }
            return true;
        }
    }
    
}
