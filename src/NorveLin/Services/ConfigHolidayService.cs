using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PELVAVIOLeaveManagementDB.Models;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using NorveLin.DTOs;
using NorveLin.DTOs.HolidayConfig;
using NorveLin.Interfaces;

namespace NorveLin.Services
{
    /// <summary>
    /// Servizio per gestire i giorni festivi nel sistema di gestione ferie e permessi.
    /// </summary>
    public class ConfigHolidayService : IConfigHolidayService
    {
        private IApplicationDbContext _dbContext;

        /// <summary>
        /// Inizializza una nuova istanza del servizio di gestione giorni festivi.
        /// </summary>
        /// <param name="dbContext">Contesto del database da utilizzare per le operazioni.</param>
        public ConfigHolidayService(IApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Aggiunge i giorni festivi da un'unità di base a un'unità specifica.
        /// </summary>
        /// <param name="unitId">Identificativo dell'unità di destinazione.</param>
        /// <returns>True al termine dell'operazione.</returns>
        public async Task<bool> AddHolidaysFromBaseUnit(int unitId)
        {
            // Recupera i giorni festivi dell'unità di base (ID 1)
            var baseUnitHolidays = await _dbContext.LeaveManagementNationalHolidays
                .Where(h => h.UnitId == 1)
                .ToListAsync();

            // Aggiunge i festivi all'unità specificata se non già presenti
            foreach (var holiday in baseUnitHolidays)
            {
                // Duplicates are judged on Year, Date and Name together. A base holiday with the
                // same date but a different name is still copied.
                var exists = await _dbContext.LeaveManagementNationalHolidays
                    .FirstOrDefaultAsync(e =>
                        e.UnitId == unitId &&
                        e.Year == holiday.Year &&
                        e.Date == holiday.Date &&
                        e.Name == holiday.Name);

                if (exists == null)
                {
                    // Only the holiday row is copied. Comments are cleared and translations are
                    // not carried over.
                    var newHoliday = new LeaveManagementNationalHoliday
                    {
                        UnitId = unitId,
                        Year = holiday.Year,
                        Date = holiday.Date,
                        Name = holiday.Name,
                        Comments = null
                    };

                    _dbContext.LeaveManagementNationalHolidays.Add(newHoliday);
                }
            }

            // All copies go out in one save. Running the call again adds nothing that is already
            // present.
            await _dbContext.Instance.SaveChangesAsync();
            // Returns true whenever no exception occurs, even if nothing was copied.
            return true;
        }

        /// <summary>
        /// Recupera la configurazione dei giorni festivi per un'unità specifica.
        /// </summary>
        /// <param name="unitId">Identificativo dell'unità.</param>
        /// <returns>Configurazione dei giorni festivi dell'unità.</returns>
        public async Task<HolidayConfig> GetHolidayConfig(int unitId)
        {
            // Recupera tutti i giorni festivi per l'unità specificata
            var holidays = await _dbContext.LeaveManagementNationalHolidays
                .Include(h => h.LeaveManagementNationalHolidayTranslations) // Include traduzioni
                .Where(h => h.UnitId == unitId)
                .Select(nh => new HolidayDTO
                {
                    Id = nh.Id,
                    Name = nh.Name,
                    Date = nh.Date,
                    Description = nh.Comments,
                    DeletedTranslations = new List<int>(),
                    UnitId = unitId,
                    Translations = nh.LeaveManagementNationalHolidayTranslations
                        .Select(nht => new GeneralTranslationDTO
                        {
                            Id = nht.Id,
                            LanguageId = nht.LanguageId,
                            ParentId = nht.HolidayId,
                            Translation = nht.Translation
                        })
                        .ToList()
                }).ToListAsync();

            // Crea la configurazione
            var config = new HolidayConfig
            {
                UnitId = unitId,
                Holidays = holidays,
                DeletedHolidays = new List<int>()
            };

            // DeletedHolidays and each DeletedTranslations start empty, so the client fills them
            // and sends the config back to UpdateHolidayConfig.
            return config;
        }

        /// <summary>
        /// Recupera i giorni festivi nazionali per un intervallo di date specifico.
        /// </summary>
        /// <param name="from">Data di inizio del periodo.</param>
        /// <param name="until">Data di fine del periodo.</param>
        /// <param name="unitId">Identificativo dell'unità.</param>
        /// <returns>Lista di giorni festivi nel periodo specificato.</returns>
        public async Task<List<DateTime>> GetNationalHolidays(DateTime from, DateTime until, int unitId)
        {
            // Recupera la configurazione e filtra i giorni festivi nel periodo
            var config = await GetHolidayConfig(unitId);
            // A unit with no holidays yields an empty list, not null.
            if (config?.Holidays == null || config.Holidays.Count == 0)
            {
                return new List<DateTime>();
            }

            // Both bounds are inclusive and compare full DateTime values. A holiday stored with a
            // time part after midnight on the `until` day is excluded.
            return config.Holidays
                .Where(h => h.Date >= from && h.Date <= until)
                .Select(h => h.Date)
                .ToList();
        }

        /// <summary>
        /// Aggiorna la configurazione dei giorni festivi.
        /// </summary>
        /// <param name="config">Configurazione aggiornata dei giorni festivi.</param>
        /// <returns>True al termine dell'aggiornamento.</returns>
        public async Task<bool> UpdateHolidayConfig(HolidayConfig config)
        {
            // Recupera i giorni festivi esistenti per l'unità
            var holidays = await _dbContext.LeaveManagementNationalHolidays
                .Where(h => h.UnitId == config.UnitId)
                .ToListAsync();

            // Elimina i festivi marcati per l'eliminazione
            if (config.DeletedHolidays != null && config.DeletedHolidays.Count > 0)
            {
                foreach (var item in config.DeletedHolidays)
                {
                    // Only ids found in this unit's own holidays are deleted. Ids that belong to
                    // another unit, or that don't exist, are skipped without error.
                    var exists = holidays.FirstOrDefault(h => h.Id == item);
                    
                    if(exists != null)
                    {
                        // Translations are removed together with their holiday, so no translation
                        // row is left pointing at a deleted HolidayId.
                        var translations = await _dbContext.LeaveManagementNationalHolidayTranslations
                            .Where(h => h.HolidayId == exists.Id)
                            .ToListAsync();


                        if(translations != null && translations.Count > 0)
                        {
                            foreach(var translation in translations)
                            {
                                _dbContext.LeaveManagementNationalHolidayTranslations.Remove(translation);
                            }
                        }

                        _dbContext.LeaveManagementNationalHolidays.Remove(exists);
                    }
                }

                // Deletions are saved before any add or update, so a holiday removed and re-sent
                // with Id 0 in the same call comes back as a new row.
                await _dbContext.Instance.SaveChangesAsync();
            }

            // Aggiungi o aggiorna i festivi
            if (config.Holidays != null && config.Holidays.Count > 0)
            {
                foreach (HolidayDTO holiday in config.Holidays)
                {
                    // Se Id = 0 è un nuovo record da aggiungere
                    if(holiday.Id == 0)
                    {
                        // Year is derived from Date, so the two always agree for rows created
                        // here.
                        var newHoliday = new LeaveManagementNationalHoliday()
                        {
                            Name = holiday.Name,
                            Date = holiday.Date,
                            Year = holiday.Date.Year,
                            Comments = holiday.Description,
                            UnitId = config.UnitId
                        };

                        _dbContext.LeaveManagementNationalHolidays.Add(newHoliday);
                        // Saved at once so the database assigns newHoliday.Id, which the
                        // translations added below need as their HolidayId.
                        await _dbContext.Instance.SaveChangesAsync();

                        //Save translations
                        if (holiday.Translations != null && holiday.Translations.Count > 0)
                        {
                            foreach (var item in holiday.Translations)
                            {
                                var newTranslation = new LeaveManagementNationalHolidayTranslation()
                                {
                                    LanguageId = item.LanguageId,
                                    HolidayId = newHoliday.Id,
                                    Translation = item.Translation
                                };

                                _dbContext.LeaveManagementNationalHolidayTranslations.Add(newTranslation);
                            }
                        }
                    }
                    else
                    {
                        // The UnitId filter keeps one unit's call from editing another unit's
                        // holiday. An unmatched Id is silently ignored.
                        var exists = await _dbContext.LeaveManagementNationalHolidays
                                    .FirstOrDefaultAsync(h => h.Id == holiday.Id && h.UnitId == config.UnitId);

                        if (exists != null)
                        {
                            // Year follows Date, as for new rows, so a date moved into another
                            // year is found under that year.
                            exists.Date = holiday.Date;
                            exists.Year = holiday.Date.Year;
                            exists.Name = holiday.Name;
                            exists.Comments = holiday.Description;

                            //Delete translations
                            if(holiday.DeletedTranslations != null && holiday.DeletedTranslations.Count > 0)
                            {
                                foreach (var item in holiday.DeletedTranslations)
                                {
                                    var deleteTranslation = await _dbContext.LeaveManagementNationalHolidayTranslations
                                        .FirstOrDefaultAsync(h => h.Id == item && h.HolidayId == exists.Id);

                                    if(deleteTranslation != null)
                                    {
                                        _dbContext.LeaveManagementNationalHolidayTranslations.Remove(deleteTranslation);
                                    }
                                }
                            }

                            //Update existing or save new translations
                            if (holiday.Translations != null && holiday.Translations.Count > 0)
                            {
                                foreach (var item in holiday.Translations)
                                {
                                    // A translation whose Id is 0 or doesn't belong to this
                                    // holiday finds no match and is inserted as a new row.
                                    var translationExists = await _dbContext.LeaveManagementNationalHolidayTranslations
                                        .FirstOrDefaultAsync(h => h.Id == item.Id && h.HolidayId == exists.Id);

                                    if(translationExists != null)
                                    {
                                        // Only the text is updated. LanguageId of an existing
                                        // translation stays as it was.
                                        translationExists.Translation = item.Translation;
                                    }
                                    else
                                    {
                                        var newTranslation = new LeaveManagementNationalHolidayTranslation()
                                        {
                                            LanguageId = item.LanguageId,
                                            HolidayId = exists.Id,
                                            Translation = item.Translation
                                        };

                                        _dbContext.LeaveManagementNationalHolidayTranslations.Add(newTranslation);

                                    }

                                }
                            }

                        }
                    }
                    
                }
            }

            // Saves the updates, the translation changes and the translations of new holidays in
            // one final call.
            await _dbContext.Instance.SaveChangesAsync();
            return true;
        }

        public async Task<bool> UpdateLastYearsHolidays(int unitId)
        {
            int current_year = DateTime.Now.Year;

            // The previous year is taken from the server's local clock, so this runs against the
            // calendar year in which it is called.
            var holidaysToUpdate = await _dbContext.LeaveManagementNationalHolidays.Where(nh => nh.UnitId == unitId && nh.Year == current_year - 1).ToListAsync();

            foreach (var holiday in holidaysToUpdate)
            {
                int month = holiday.Date.Month;
                int day = holiday.Date.Day;

                // Year is shifted together with Date so both fields keep naming the same year. A
                // later run matches only rows whose Year is the previous year.
                holiday.Year = holiday.Year + 1;
                // Keeps month and day and moves only the year. For example, 25 December of last
                // year becomes 25 December of this year; 29 February becomes 28 February in a common year.
                holiday.Date = new DateTime((int)holiday.Year, month, Math.Min(day, DateTime.DaysInMonth((int)holiday.Year, month)));

                _dbContext.LeaveManagementNationalHolidays.Update(holiday);
            }

            await _dbContext.Instance.SaveChangesAsync();
            return true;
        }

        public async Task<bool> ValidateHolidayDelete(int id)
        {
            // True only when a holiday with this id exists, in any unit.
            return (await _dbContext.LeaveManagementNationalHolidays.FirstOrDefaultAsync(h => h.Id == id)) != null;
        }
    }
}
