/*
 * Small id-and-name shapes for lookups: a generic one carrying unit and creation date, a variant
 * adding a code, and an integer-keyed pair.
 */
namespace NorveLin.DTOs;

public class UtilityDTO<T> 
{
    public T? Id { get; set; }
    public string? Name { get; set; }
    public int UnitId { get; set; }
    public DateTime CreationDate { get; set; }

}

public class UtilityDTO_Ext<T>:UtilityDTO <T>
{
    public string? Code { get; set; }
    
}

public class UtilityDTO_Int 
{
    public UtilityDTO_Int()
    {
    }

    public UtilityDTO_Int(int id, string name)
    {
        Id = id;
        Name = name;
    }

    public int Id { get; set; }
    public string Name { get; set; }
    
}
