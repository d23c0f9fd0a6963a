/*
 * Event data that bundles room, anchor, faces, grades, titles, gifts and danmu configuration.
 */
using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    public class ProtocolPreparedEventArgs : System.EventArgs
    {
        public Room RoomInfo;

        public Anchor AnchorInfo;

        /// <summary>
        /// The lists start empty, so handlers can add to them without null checks.
        /// </summary>
        public List<Face> Faces = new List<Face>();

        public List<UserGrade> Grades = new List<UserGrade>();

        public List<UserTitle> Titles = new List<UserTitle>();

        public List<Gift> Gifts = new List<Gift>();

        public DanmuConfigure DanmuConfigure;
    }
}
