/*
 * Bundles the display template, action map and face-tag prefixes used for danmu.
 */
using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    public class DanmuConfigure
    {
        public DanmuDisplayTemplate Template;

        public ActionMap ActionMap;

        public List<string> FaceTagStartWith = new List<string>();
    }
}
