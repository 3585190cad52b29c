/*
 * A plain holder pairing a name with a description, each kept in a field behind a read-write
 * property with no checks.
 */
namespace Wellato.PromptLib
{
    public class Category
    {
        string name;
        string description;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }
    }
}
