/*
 * Holds per-item display settings: flags for overlay, intro, outro and sound, integer durations,
 * effect type and blend levels, plus local paths and an upload flag. Only members marked
 * DataMember are part of the data contract, under the names listed; the paths and SentToS3 carry
 * IgnoreDataMember and stay out of it. A shared Default instance supplies starting values, Clone
 * produces a separate copy carrying every property, and Equals compares all of them, including the
 * ignored ones.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Serialization
{
    [Serializable]
    [DataContract]
    public class Individual
    {
        /// <summary>
        /// Single static instance behind Default; its paths start as empty strings rather than
        /// null, which matters for Equals, where an empty path and a null path do not match.
        /// </summary>
        static Individual individual = new Individual()
        {
            Intro = false,
            Outro = false,
            Sound = false,

            OriginalDisplayDuration = 33,
            TransitionDuration = 17,
            EffectDuration = 24,
            FinalDisplayDuration = 94,
            EffectType = 1, 

            HardLight = 80, 
            Opacity = 40,  

            VideoOverlay = false,

            PathToVideoOverlay = string.Empty,
            PathToIntro = string.Empty,
            PathToOutro = string.Empty,
            PathToSound = string.Empty,

            SentToS3 = false, 
            
        }; 

        /// <summary>
        /// Returns the same object on each call, so edits made through it change the defaults for
        /// every later caller; call Clone on it to get an editable copy.
        /// </summary>
        public static Individual Default { get { return individual; } }

        /// <summary>
        /// The DataMember names are the serialized keys; renaming one stops data already written
        /// under the old name from being read into this property.
        /// </summary>
        [DataMember(Name= "individual_overlay")]
        public bool VideoOverlay { get; set; }

        [DataMember(Name = "individual_intro")]
        public bool Intro { get; set; }

        [DataMember(Name = "individual_outro")]
        public bool Outro { get; set; }

        [DataMember(Name = "individual_sound")]
        public bool Sound { get; set; }

        [DataMember(Name = "individual_originalDisplayDuration")]
        public int OriginalDisplayDuration { get; set; }

        [DataMember(Name = "individual_transitionDuration")]
        public int TransitionDuration { get; set; }

        [DataMember(Name = "individual_effectDuration")]
        public int EffectDuration { get; set; }

        [DataMember(Name = "individual_finalDisplayDuration")]
        public int FinalDisplayDuration { get; set; }

        [DataMember(Name = "individual_effectType")]
        public int EffectType { get; set; }

        [DataMember(Name = "hardlight")]
        public int HardLight { get; set; }

        [DataMember(Name = "opacity")]
        public int Opacity { get; set; }

        /// <summary>
        /// Local-only fields: they are left out of serialization, so after a round trip they come
        /// back as null or false, not with the values from Default.
        /// </summary>
        [IgnoreDataMember]
        public string PathToVideoOverlay { get; set; }

        [IgnoreDataMember]
        public string PathToIntro { get; set; }

        [IgnoreDataMember]
        public string PathToOutro { get; set; }

        [IgnoreDataMember]
        public string PathToSound { get; set; }

        [IgnoreDataMember]
        public bool SentToS3 { get; set; }

        /// <summary>
        /// Builds a new instance and copies all sixteen properties one by one; strings are
        /// immutable, so sharing them keeps the copy independent. A property added to the class
        /// must also be added here and in Equals, or it is not copied or compared.
        /// </summary>
        public object Clone()
        {
            return new Individual()
            {
                EffectDuration = this.EffectDuration,
                EffectType = this.EffectType,
                FinalDisplayDuration = this.FinalDisplayDuration,
                HardLight = this.HardLight,
                Intro = this.Intro,
                Opacity = this.Opacity,
                OriginalDisplayDuration = this.OriginalDisplayDuration,
                Outro = this.Outro,
                Sound = this.Sound,
                TransitionDuration = this.TransitionDuration,
                VideoOverlay = this.VideoOverlay,

                PathToVideoOverlay = this.PathToVideoOverlay,
                PathToIntro = this.PathToIntro,
                PathToOutro = this.PathToOutro,
                PathToSound = this.PathToSound,

                SentToS3 = this.SentToS3,
            };
        }

        public override bool Equals(object obj)
        {
            // A null argument or one of another type fails the cast and yields false before any
            // field is read.
            Individual temp = obj as Individual;
            if (temp == null)
            {
                return false;
            }
                // Each path check treats two nulls as equal and null against non-null as unequal,
                // and otherwise uses ordinal, case-sensitive string Equals; for example, null
                // against string.Empty gives false.
                if (temp.EffectDuration == this.EffectDuration
                && temp.EffectType == this.EffectType
                && temp.FinalDisplayDuration == this.FinalDisplayDuration
                && temp.HardLight == this.HardLight
                && temp.Intro == this.Intro
                && temp.Opacity == this.Opacity
                && temp.OriginalDisplayDuration == this.OriginalDisplayDuration
                && temp.Outro == this.Outro
                && temp.Sound == this.Sound
                && temp.TransitionDuration == this.TransitionDuration
                && temp.VideoOverlay == this.VideoOverlay
                && ((temp.PathToVideoOverlay == null && this.PathToVideoOverlay == null)
                || (temp.PathToVideoOverlay != null && this.PathToVideoOverlay != null && temp.PathToVideoOverlay.Equals(this.PathToVideoOverlay)))
                && ((temp.PathToIntro == null && this.PathToIntro == null)
                || (temp.PathToIntro != null && this.PathToIntro != null && temp.PathToIntro.Equals(this.PathToIntro)))
                && ((temp.PathToOutro == null && this.PathToOutro == null) 
                || (temp.PathToOutro != null && this.PathToOutro != null && temp.PathToOutro.Equals(this.PathToOutro)))
                && ((temp.PathToSound == null && this.PathToSound == null)
                || (temp.PathToSound != null && this.PathToSound != null && temp.PathToSound.Equals(this.PathToSound)))
                && temp.SentToS3 == this.SentToS3)
            {
                return true;
            }
            return false; 
        }
    }
}
