/*
 * Declares an empty public class with no fields, properties or methods.
 */
namespace NorveLin;

public class Class1
{

}
