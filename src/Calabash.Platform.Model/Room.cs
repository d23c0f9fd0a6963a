/*
 * A basic room record with an id, name, title and a property list.
 */
using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    public class Room
    {
        public string Id;

        public string Name;

        public string Title;

        public List<string> Properties;
    }
}
