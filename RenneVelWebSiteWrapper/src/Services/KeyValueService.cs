/*
 * Abstract string store; subclasses implement Find, Save and Remove. Booleans are saved via
 * bool.ToString, so FindBoolean is true only for "True" and gives the default for missing or empty
 * values.
 */
namespace RenneVel.Web.Site.Wrapper.Services
{
    public abstract class KeyValueService
    {
        public abstract string Find(string key);

        public bool FindBoolean(string key, bool defaultValue = false)
        {
            var value = Find(key);
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            return value == bool.TrueString;
        }

        public abstract void Remove(string key);

        public abstract void Save(string key, string value);

        public void Save(string key, bool value)
        {
            Save(key, value.ToString());
        }
    }
}
