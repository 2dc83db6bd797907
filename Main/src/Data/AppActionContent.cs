/*
 * Plain settable properties with no logic of their own: an optional first-use timestamp plus three
 * flags.
 */
using System;

namespace Main.Data {
    public class AppActionContent  {
        public DateTime? FirstUseDateTime { get; set; }
        public bool OpenFirstUseThanksPage{ get; set; }
        public bool HasUpgraded { get; set; }
        public bool UseDemoData { get; set; }
    }
}
