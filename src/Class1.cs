/*
 * Declares an empty class with only a parameterless constructor.
 */
namespace dalnefen.Toolkit14
{
    public class Class1
    {
        public Class1()
        {
        }
    }
}
