/*
 * Carries one translated string for a parent record in a given language, with that language's
 * details.
 */
using PELVAVIOAuthenticatorDB.Models.User;

namespace NorveLin.DTOs;

public class GeneralTranslationDTO
{
    public int Id { get; set; }
    public int ParentId { get; set; }
    public int LanguageId { get; set; }
    public LanguageDTO Language { get; set; }
    public string Translation { get; set; }
    
}
