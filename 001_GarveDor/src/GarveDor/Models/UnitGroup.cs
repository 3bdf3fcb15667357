using System.Collections.Generic;

namespace GarveDor.Models
{
    public class UnitGroup
    {
        public class Unit
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int GroupId { get; set; }
        }

        public class Preference
        {
            public int GroupId { get; set; }
            public int UnitId { get; set; }
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public List<Unit> Units { get; set; }
        public int SelectedId { get; set; }
        public int NewSelectedId { get; set; }
    }
}
