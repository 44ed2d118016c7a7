/*
 * Carries a unit's holidays for reading and for one combined update. HolidayConfig pairs the
 * holidays with the ids of holidays to delete. Each HolidayDTO likewise pairs its translations
 * with the ids of translations to delete.
 */
using System;
using System.Collections.Generic;

namespace NorveLin.DTOs.HolidayConfig
{
    public class HolidayConfig
    {
        public int UnitId { get; set; }
        public List<HolidayDTO> Holidays { get; set; }
        public List<int> DeletedHolidays { get; set; }
    }

    public class HolidayDTO
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public DateTime Date { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public List<GeneralTranslationDTO>? Translations { get; set; }
        public List<int>? DeletedTranslations { get; set; }
    }
}
