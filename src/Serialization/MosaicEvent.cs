/*
 * Holds one mosaic event as a bindable object: grid size, image and output folders, print or
 * digital mode with paper size and DPI, a time budget, and the enabled state and opacity of its
 * control buttons. Every property setter goes through SetProperty, which stores a value and raises
 * PropertyChanged only when it differs. Some setters also drive others: Hours and Minutes rebuild
 * TimeLeft, which rebuilds TimeLeftString, and clearing IsItAPrintEvent forces IsItADigitalEvent
 * on. ToJSONString writes a brace-wrapped list of Key=value pairs in a fixed order, and
 * FromJSONString consumes that text in the same order, returning null when required fields are
 * missing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Serialization
{
    [Serializable]
    public class MosaicEvent : INotifyPropertyChanged, ICloneable
    {
        /// <summary>
        /// Static, so each flag holds one value shared by every MosaicEvent; static members are not
        /// part of an instance's serialized state.
        /// </summary>
        public static bool DoingClone { get; set; }
        public static bool DoingLicenseRelease { get; set; }
        public static bool SavingFromFilling { get; set; }

        /// <summary>
        /// Copies the event by assigning through the property setters, so their side effects run on
        /// the new object in initializer order. Values copied later win over what earlier setters
        /// derive: with hours 2, minutes 30 and timeLeft 01:10, Hours gives TimeLeft 02:00, Minutes
        /// gives 02:30, then TimeLeft sets 01:10. Likewise the button enabled setters set opacities
        /// that the later opacity assignments overwrite, and IsItFinished false clears start and
        /// pause before their own values are copied back. NameOfTheSimulationFile is not copied.
        /// </summary>
        public object Clone()
        {
            MosaicEvent m = new MosaicEvent()
            {
                Background = Background,
                Columns = Columns,
                EventParametersButtonOpacity = EventParametersButtonOpacity,
                Folder = Folder,
                SecondaryFolder1 = SecondaryFolder1,
                SecondaryFolder2 = SecondaryFolder2,
                SecondaryFolder3 = SecondaryFolder3,
                SecondaryFolder4 = SecondaryFolder4,
                SecondaryFolder5 = SecondaryFolder5,
                folderToSave = folderToSave,
                Hours = hours,
                IsAutomaticFillingToggled = isAutomaticFillingToggled,
                IsCoverToggled = isCoverToggled,
                isEnabled = isEnabled,
                IsEventParametersEnabled = isEventParametersEnabled,
                IsItADigitalEvent = isItADigitalEvent,
                IsItAPrintEvent = isItAPrintEvent,
                IsItLongRun = isItLongRun,
                IsItFinished = IsItFinished,
                DidItFinishInDemo = DidItFinishInDemo,
                IsOptimizedFillingToggled = isOptimizedFillingToggled,
                IsPauseButtonEnabled = isPauseButtonEnabled,
                IsStartButtonEnabled = isStartButtonEnabled,
                IsTrashButtonEnabled = isTrashButtonEnabled,
                IsUserValidationToggled = isUserValidationToggled,
                Minutes = minutes,
                Name = name,
                NumberOfTilesPerPicture = numberOfTilesPerPicture,
                Overlay = overlay,
                Parameter1 = p1,
                Parameter2 = p2,
                PauseButtonOpacity = pauseButtonOpacity,
                Rows = rows,
                SimulationFolder = simulationFolder,
                StartButtonOpacity = startButtonOpacity,
                TimeLeft = timeLeft,
                TimeLeftString = timeLeftString,
                TimeToProcessATile = timeToProcessATile,
                TrashButtonOpacity = trashButtonOpacity,
                Visible = visible,
                WhereIsTheSimulation = whereIsTheSimulation,
                SimulationEnabled = SimulationEnabled,
                WhereToSaveMosaic = WhereToSaveMosaic,
                MustUpload = MustUpload,
                Dpi = Dpi,
                PaperWidth = PaperWidth,
                PaperHeight = PaperHeight
            };
            // The Individual is copied through its own Clone instead of being assigned, when
            // present; a null one stays null on the copy.
            if (TheIndividual != null)
            {
                m.TheIndividual = (Individual)TheIndividual.Clone();
            }
            return m;
        }


        /// <summary>
        /// Writes a brace-wrapped, comma-separated list of Key=value pairs, such as "{Columns=10,
        /// Rows=8, Name=...". Values are written raw with no escaping, so FromJSONString can only
        /// split them back if no value contains the next key's ", Key=" marker. Key order is fixed
        /// and must stay in step with the extraction order in FromJSONString. IsItADigitalEvent is
        /// written from the field rather than the property, WhatMustTheOverlaySizeBe is written but
        /// skipped on read, and SimulationFolder goes through its getter, so an empty folder is
        /// written as the looked-up no-folder text.
        /// </summary>
        public string ToJSONString()
        {
            // The literal text null is written when there is no Individual, otherwise its
            // Newtonsoft JSON, which FromJSONString takes from after the last key up to the last
            // closing brace.
            string individual = "null";
            if (TheIndividual != null)
            {
                individual = Newtonsoft.Json.JsonConvert.SerializeObject(TheIndividual);
            }
            return ("{" + $"Columns={Columns}, Rows={Rows}, Name={Name}, Overlay={Overlay}, Background={Background}, " +
                $"NumberOfTilesPerPicture={NumberOfTilesPerPicture}, MustUpload={MustUpload}, IsItADigitalEvent={isItADigitalEvent}, " +
                $"IsItAPrintEvent={IsItAPrintEvent}, Folder={Folder}, WhereToSaveMosaic={WhereToSaveMosaic}, WhatMustTheOverlaySizeBe={whatMustTheOverlaySizeBe}, " +
                 $"IsItFinished={IsItFinished}, NameOfTheSimulationFile={NameOfTheSimulationFile}, IsCoverToggled={IsCoverToggled}, " +
                $"SimulationFolder={SimulationFolder}, Parameter1={Parameter1}, Parameter2={Parameter2}, PaperWidth={PaperWidth}, " +
                $"PaperHeight={PaperHeight}, Dpi={Dpi}, Hours={Hours}, Minutes={Minutes}, " +
                "SecondaryFolder1=" + SecondaryFolder1 + ", SecondaryFolder2=" + SecondaryFolder2 + ", SecondaryFolder3=" + SecondaryFolder3
                + ", SecondaryFolder4=" + SecondaryFolder4 + ", SecondaryFolder5=" + SecondaryFolder5 + ", " +
             $"IsItLongRun={IsItLongRun}" +
            $", TheIndividual={individual}" + "}");
        }

        /// <summary>
        /// Replaces only the first match, or returns s unchanged when there is none: for s "a=1,
        /// a=2" with oldValue "a=" and newValue "" the result is "1, a=2".
        /// </summary>
        private static string ReplaceFirstOccurence(string s, string oldValue, string newValue)
        {
            int pos = s.IndexOf(oldValue);
            if (pos == -1)
            {
                return s;
            }
            else
            {
                return s.Substring(0, pos) + newValue + s.Substring(pos + oldValue.Length);
            }
        }

        /// <summary>
        /// Consumes one key's value from the front of JSON: removes the first occurrence of prec,
        /// takes the text up to the first suiv, and removes that text too, so JSON then starts with
        /// suiv, which the next call passes as its prec. Example: "{Columns=10, Rows=8, ..." with
        /// prec "{Columns=" and suiv ", Rows=" returns "10" and leaves ", Rows=8, ...".
        /// </summary>
        private static string ExtractFromJSON(ref string JSON, string prec, string suiv)
        {
            JSON = ReplaceFirstOccurence(JSON, prec, "");
            int index = JSON.IndexOf(suiv);
            // Here suiv sits right at the front, as in "Name=, Overlay="; JSON is left starting
            // with suiv for the next call.
            if (index == 0)
            {
                return string.Empty; // no value for the option
            }
            if (index != -1)
            {
                string e = JSON.Substring(0, index);
                // Removing the first occurrence of e removes it from the front, because JSON
                // starts with e at this point.
                JSON = ReplaceFirstOccurence(JSON, e, "");
                return e;
            }
            else
            {
                // When suiv is absent, prec has already been removed but the value text stays in
                // place, so later keys are searched in what remains.
                return string.Empty;
            }
        }

        /// <summary>
        /// Collapses runs of backslashes by replacing each pair with one until no pair is left:
        /// four backslashes become two, then one. Every other character is kept.
        /// </summary>
        public static string RemoveInvalidChars(string filename)
        {
            while (filename.Contains(@"\\"))
            {
                filename = filename.Replace(@"\\", @"\");
            }
            return filename;
        }

        /// <summary>
        /// Rebuilds an event from ToJSONString text. Each ExtractFromJSON call needs the previous
        /// call to have left JSON starting with its prec, so these calls must run in the same key
        /// order ToJSONString writes. Returns null when the required fields fail the checks below.
        /// </summary>
        public static MosaicEvent FromJSONString(string JSON)
        {
            string columnsString = ExtractFromJSON(ref JSON, "{Columns=", ", Rows=");
            string rowsString = ExtractFromJSON(ref JSON, ", Rows=", ", Name=");
            string name = ExtractFromJSON(ref JSON, ", Name=", ", Overlay=");
            // Overlay, background, simulation file name and simulation folder have doubled
            // backslashes collapsed on read; folder, save location and secondary folders are taken
            // as written.
            string overlay = RemoveInvalidChars(ExtractFromJSON(ref JSON, ", Overlay=", ", Background="));
            string background = RemoveInvalidChars(ExtractFromJSON(ref JSON, ", Background=", ", NumberOfTilesPerPicture="));
            string numberOfTilesPerPictureString = ExtractFromJSON(ref JSON, ", NumberOfTilesPerPicture=", ", MustUpload=");
            string mustUploadString = ExtractFromJSON(ref JSON, ", MustUpload=", ", IsItADigitalEvent=");
            string isItADigitalEventString = ExtractFromJSON(ref JSON, ", IsItADigitalEvent=", ", IsItAPrintEvent=");
            string isItAPrintEventString = ExtractFromJSON(ref JSON, ", IsItAPrintEvent=", ", Folder=");
            string folder = ExtractFromJSON(ref JSON, ", Folder=", ", WhereToSaveMosaic=");
            string whereToSaveMosaic = ExtractFromJSON(ref JSON, ", WhereToSaveMosaic=", ", WhatMustTheOverlaySizeBe=");
            // The overlay size is derived from other properties, so its text is consumed and
            // dropped.
            ExtractFromJSON(ref JSON, ", WhatMustTheOverlaySizeBe=", ", IsItFinished=");
            string isItFinished = ExtractFromJSON(ref JSON, ", IsItFinished=", ", NameOfTheSimulationFile=");
            string nameOfSimulationFile = RemoveInvalidChars(ExtractFromJSON(ref JSON, ", NameOfTheSimulationFile=", ", IsCoverToggled="));
            string isCoverToggled = ExtractFromJSON(ref JSON, ", IsCoverToggled=", ", SimulationFolder=");
            string simulationFolder = RemoveInvalidChars(ExtractFromJSON(ref JSON, ", SimulationFolder=", ", Parameter1="));
            string p1 = ExtractFromJSON(ref JSON, ", Parameter1=", ", Parameter2=");
            string p2 = ExtractFromJSON(ref JSON, ", Parameter2=", ", PaperWidth=");
            string paperWidthString = ExtractFromJSON(ref JSON, ", PaperWidth=", ", PaperHeight=");
            string paperHeightString = ExtractFromJSON(ref JSON, ", PaperHeight=", ", Dpi=");
            string dpiString = ExtractFromJSON(ref JSON, ", Dpi=", ", Hours=");
            string hoursString = ExtractFromJSON(ref JSON, ", Hours=", ", Minutes=");
            string minutesString = ExtractFromJSON(ref JSON, ", Minutes=", ", SecondaryFolder1=");
            string secondaryFolder1 = ExtractFromJSON(ref JSON, ", SecondaryFolder1=", ", SecondaryFolder2=");
            string secondaryFolder2 = ExtractFromJSON(ref JSON, ", SecondaryFolder2=", ", SecondaryFolder3=");
            string secondaryFolder3 = ExtractFromJSON(ref JSON, ", SecondaryFolder3=", ", SecondaryFolder4=");
            string secondaryFolder4 = ExtractFromJSON(ref JSON, ", SecondaryFolder4=", ", SecondaryFolder5=");
            string secondaryFolder5 = ExtractFromJSON(ref JSON, ", SecondaryFolder5=", ", IsItLongRun=");
            string isItLongRun = ExtractFromJSON(ref JSON, ", IsItLongRun=", ", TheIndividual=");
            // Whatever follows the last key, up to the final closing brace, is the Individual's
            // JSON; LastIndexOf skips braces nested inside it, and Math.Max turns a missing brace
            // into an empty string.
            JSON = ReplaceFirstOccurence(JSON, ", TheIndividual=", "");
            string individual = JSON.Substring(0, Math.Max(0, JSON.LastIndexOf("}")));

            // Each value is parsed in its own try block so one bad or empty field only falls back
            // to its default, 0 or false here, without affecting the others.
            int columns = 0;
            try
            {
                columns = int.Parse(columnsString);
            }
            catch
            {

            }
            int rows = 0;
            try
            {
                rows = int.Parse(rowsString);
            }
            catch
            {

            }
            bool mustUpload = false;
            try
            {
                mustUpload = bool.Parse(mustUploadString);
            }
            catch
            {

            }
            bool isItADigitalEvent = false;
            try
            {
                isItADigitalEvent = bool.Parse(isItADigitalEventString);
            }
            catch
            {

            }
            bool isItAPrintEvent = false;
            try
            {
                isItAPrintEvent = bool.Parse(isItAPrintEventString);
            }
            catch
            {

            }
            int numberOfTilesPerPicture = 0;
            try
            {
                numberOfTilesPerPicture = int.Parse(numberOfTilesPerPictureString);
            }
            catch
            {

            }
            bool itIsFinished = false;
            try
            {
                itIsFinished = bool.Parse(isItFinished);
            }
            catch
            {

            }
            bool isCoverTogg = false;
            try
            {
                isCoverTogg = bool.Parse(isCoverToggled);
            }
            catch
            {

            }
            int param1 = 0;
            try
            {
                param1 = int.Parse(p1);
            }
            catch
            {

            }
            int param2 = 0;
            try
            {
                param2 = int.Parse(p2);
            }
            catch
            {

            }
            double paperWidth = 0;
            try
            {
                paperWidth = double.Parse(paperWidthString);
            }
            catch
            {

            }
            double paperHeight = 0;
            try
            {
                paperHeight = double.Parse(paperHeightString);
            }
            catch
            {

            }
            int dpi = 0;
            try
            {
                dpi = int.Parse(dpiString);
            }
            catch
            {

            }
            // Hours alone defaults to 4 when its text is missing or not a number.
            int hours = 4;
            try
            {
                hours = int.Parse(hoursString);
            }
            catch
            {

            }
            int mins = 0;
            try
            {
                mins = int.Parse(minutesString);
            }
            catch
            {

            }
            bool islongRun = false;
            try
            {
                islongRun = bool.Parse(isItLongRun);
            }
            catch
            {

            }
            // The literal null written by ToJSONString, and any text that fails to deserialize,
            // both leave this null.
            Individual theIndividual = null;
            try
            {
                theIndividual = Newtonsoft.Json.JsonConvert.DeserializeObject<Individual>(individual);
            }
            catch {

            }

            // Required for any event: nonzero columns and rows, nonempty name and overlay, and at
            // least one of digital or print.
            if (columns != 0 && rows != 0 && !name.Equals(string.Empty) && !overlay.Equals(string.Empty) && (isItADigitalEvent || isItAPrintEvent))
            {
                // A background is required only when the event is digital and not print, since
                // being print satisfies the first clause; folder, save location, tiles per picture
                // and both parameters must also be set. A print event with an empty background
                // passes; a digital-only one fails.
                if (((isItADigitalEvent && !background.Equals(string.Empty)) || isItAPrintEvent) && 
                    !folder.Equals(string.Empty) && !whereToSaveMosaic.Equals(string.Empty) 
                    && numberOfTilesPerPicture != 0 && param1 != 0 && param2 != 0)
                {
                    // Assigning through the setters runs their side effects: Hours and Minutes
                    // rebuild TimeLeft, so hours 4 with minutes 30 gives 04:30 and TimeLeftString
                    // "04:30", and the NameOfTheSimulationFile setter sets WhereIsTheSimulation
                    // and Visible true.
                    return new MosaicEvent()
                    {
                        Columns = columns,
                        Rows = rows,
                        Name = name,
                        Overlay = overlay,
                        Background = background,
                        MustUpload = mustUpload,
                        IsItADigitalEvent = isItADigitalEvent,
                        IsItAPrintEvent = isItAPrintEvent,
                        Folder = folder,
                        WhereToSaveMosaic = whereToSaveMosaic,
                        IsItFinished = itIsFinished,
                        NameOfTheSimulationFile = nameOfSimulationFile,
                        IsCoverToggled = isCoverTogg,
                        SimulationFolder = simulationFolder,
                        Parameter1 = param1,
                        Parameter2 = param2,
                        PaperWidth = paperWidth,
                        PaperHeight = paperHeight,
                        Dpi = dpi,
                        NumberOfTilesPerPicture = numberOfTilesPerPicture,
                        Hours = hours,
                        Minutes = mins,
                        SecondaryFolder1 = secondaryFolder1,
                        SecondaryFolder2 = secondaryFolder2,
                        SecondaryFolder3 = secondaryFolder3,
                        SecondaryFolder4 = secondaryFolder4,
                        SecondaryFolder5 = secondaryFolder5,
                        IsItLongRun = islongRun,
                        TheIndividual = theIndividual
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// The field-targeted attribute keeps the compiler-generated delegate field, and with it
        /// every subscriber, out of the runtime's serialized state.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;


        public Individual TheIndividual
        {
            get
            {
                return individual;
            }
            set
            {
                SetProperty(ref individual, value);
            }
        }
        /// <summary>
        /// Dpi, PaperWidth and PaperHeight feed whatMustTheOverlaySizeBe within this class, and all
        /// three are written to and read from the text form.
        /// </summary>
        public int Dpi
        {
            get
            {
                return dpi;
            }
            set
            {
                SetProperty(ref dpi, value);
            }
        }
        public double PaperWidth
        {
            get
            {
                return paperWidth;
            }
            set
            {
                SetProperty(ref paperWidth, value);
            }
        }
        public double PaperHeight
        {
            get
            {
                return paperHeight;
            }
            set
            {
                SetProperty(ref paperHeight, value);
            }
        }

        /// <summary>
        /// Overlay size for print events: columns times paper width times DPI, and rows times paper
        /// height times DPI, truncated to int. With 10 columns, paper width 2 and 300 DPI the width
        /// is 6000. Non-print events get (-1, -1).
        /// </summary>
        public ValueTuple<int, int> whatMustTheOverlaySizeBe
        {
            get
            {
                if (!IsItAPrintEvent)
                {
                    return new ValueTuple<int, int>(-1, -1);
                }
                return new ValueTuple<int, int>((int)(Columns * paperWidth * Dpi), (int)(Rows * paperHeight * Dpi));
            }
        }
        
        /// <summary>
        /// Setting false also clears the start and pause flags through their fields, so no
        /// PropertyChanged is raised for them and their opacities are not updated.
        /// </summary>
        public bool IsItFinished
        {
            get
            {
                return isItFinished;
            }
            set
            {
                SetProperty(ref isItFinished, value);
                if (!value)
                {
                    isStartButtonEnabled = false;
                    isPauseButtonEnabled = false;
                }
            }
        }
        public bool DidItFinishInDemo
        {
            get
            {
                return didItFinishInDemo;
            }
            set
            {
                SetProperty(ref didItFinishInDemo, value);
            }
        }


        public bool MustUpload
        {
            get
            {
                return mustUpload;
            }
            set
            {
                SetProperty(ref mustUpload, value);
            }
        }

        public string Background
        {
            get
            {
                return background;
            }
            set
            {
                SetProperty(ref background, value);
            }
        }
        /// <summary>
        /// Clearing print forces digital on, so a non-print event is digital; setting print true
        /// leaves digital as it was, so both can be true.
        /// </summary>
        public bool IsItAPrintEvent
        {
            get
            {
                return isItAPrintEvent;
            }
            set
            {
                SetProperty(ref isItAPrintEvent, value);
                if (!isItAPrintEvent)
                {
                    IsItADigitalEvent = true;
                }
            }
        }
        /// <summary>
        /// Reports true whenever the event is not print, whatever the stored field holds; the field
        /// only matters when print is also set.
        /// </summary>
        public bool IsItADigitalEvent
        {
            get
            {
                if (!IsItAPrintEvent)
                {
                    return true;
                }
                return isItADigitalEvent;
            }
            set
            {
                SetProperty(ref isItADigitalEvent, value);
            }
        }
        public bool IsItLongRun
        {
            get
            {
                return isItLongRun;
            }
            set
            {
                SetProperty(ref isItLongRun, value);
            }
        }

        /// <summary>
        /// Computed from IsItFinished and IsItADigitalEvent; no PropertyChanged is raised for it
        /// when those change.
        /// </summary>
        public bool IsBackgroundVisible
        {
            get
            {
                if (IsItFinished)
                {
                    return false;
                }
                return IsItADigitalEvent;
            }
        }

        public int Parameter1
        {
            get
            {
                return p1;
            }
            set
            {
                SetProperty(ref p1, value);
            }
        }
        public int Parameter2
        {
            get
            {
                return p2;
            }
            set
            {
                SetProperty(ref p2, value);
            }
        }

        public int NumberOfTilesPerPicture
        {
            get
            {
                return numberOfTilesPerPicture;
            }
            set
            {
                SetProperty(ref numberOfTilesPerPicture, value);
            }
        }
        public bool IsUserValidationToggled
        {
            get
            {
                return isUserValidationToggled;
            }
            set
            {
                SetProperty(ref isUserValidationToggled, value);
            }
        }
        public bool IsCoverToggled
        {
            get
            {
                return isCoverToggled;
            }
            set
            {
                SetProperty(ref isCoverToggled, value);
            }
        }

        public bool IsOptimizedFillingToggled
        {
            get
            {
                return isOptimizedFillingToggled;
            }
            set
            {
                SetProperty(ref isOptimizedFillingToggled, value);
            }
        }
        public bool IsAutomaticFillingToggled
        {
            get
            {
                return isAutomaticFillingToggled;
            }
            set
            {
                SetProperty(ref isAutomaticFillingToggled, value);
            }
        }

        public int TimeToProcessATile
        {
            get
            {
                return timeToProcessATile;
            }
            set
            {
                SetProperty(ref timeToProcessATile, value);
            }
        }

        /// <summary>
        /// Rewrites TimeLeftString after every assignment, even when SetProperty found the value
        /// unchanged.
        /// </summary>
        public TimeSpan TimeLeft
        {
            get
            {
                return timeLeft;
            }
            set
            {
                SetProperty(ref timeLeft, value);
                howToWriteTime();
            }
        }

        /// <summary>
        /// Adds a day count once the time reaches 24 hours, with hh giving only the hours part: 26
        /// h 5 min gives "1d 02:05", 3 h 5 min gives "03:05".
        /// </summary>
        public void howToWriteTime()
        {
            if (TimeLeft.TotalHours >= 24)
            {
                TimeLeftString = string.Format("{0:%d}d {0:hh\\:mm}", TimeLeft);
            }
            else
            {
                TimeLeftString = string.Format("{0:hh\\:mm}", TimeLeft);
            }
        }

        public string TimeLeftString
        {
            get
            {
                return timeLeftString;
            }
            set
            {
                SetProperty(ref timeLeftString, value);
            }
        }

        public string WhereToSaveMosaic
        {
            get
            {
                return folderToSave;
            }
            set
            {
                SetProperty(ref folderToSave, value);
            }
        }

        public int Columns
        {
            get
            {
                return columns;
            }
            set
            {
                SetProperty(ref columns, value);
            }
        }
        public int Rows
        {
            get
            {
                return rows;
            }
            set
            {
                SetProperty(ref rows, value);
            }
        }
        public string Overlay
        {
            get
            {
                return overlay;
            }
            set
            {
                SetProperty(ref overlay, value);
            }
        }
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                SetProperty(ref name, value);
            }
        }

        /// <summary>
        /// Only a new value resets TimeLeft, built from it and the current minutes, replacing
        /// whatever TimeLeft held. With minutes 30, setting Hours to 2 gives TimeLeft 02:30.
        /// </summary>
        public int Hours
        {
            get
            {
                return hours;
            }
            set
            {
                if (value != hours)
                {
                    TimeLeft = new TimeSpan(value, minutes, 0);
                    SetProperty(ref hours, value);
                }
            }
        }
        /// <summary>
        /// Same as Hours but with the current hours; TimeSpan rolls extra minutes into hours, so
        /// hours 1 with Minutes 90 gives 02:30.
        /// </summary>
        public int Minutes
        {
            get
            {
                return minutes;
            }
            set
            {
                if (value != minutes)
                {
                    TimeLeft = new TimeSpan(hours, value, 0);
                    SetProperty(ref minutes, value);
                }
            }
        }


        public string Folder
        {
            get
            {
                return folder;
            }
            set
            {
                SetProperty(ref folder, value);
            }
        }

        public string SecondaryFolder1
        {
            get
            {
                return secondaryFolder1;
            }
            set
            {
                SetProperty(ref secondaryFolder1, value);
            }
        }

        public string SecondaryFolder2
        {
            get
            {
                return secondaryFolder2;
            }
            set
            {
                SetProperty(ref secondaryFolder2, value);
            }
        }

        public string SecondaryFolder3
        {
            get
            {
                return secondaryFolder3;
            }
            set
            {
                SetProperty(ref secondaryFolder3, value);
            }
        }

        public string SecondaryFolder4
        {
            get
            {
                return secondaryFolder4;
            }
            set
            {
                SetProperty(ref secondaryFolder4, value);
            }
        }

        public string SecondaryFolder5
        {
            get
            {
                return secondaryFolder5;
            }
            set
            {
                SetProperty(ref secondaryFolder5, value);
            }
        }

        /// <summary>
        /// Private, so outside this class the button changes only through the setButtons methods.
        /// The opacity is reapplied even when the flag is unchanged: enabled uses 1 and disabled
        /// uses the static OpacityValue.
        /// </summary>
        public bool IsStartButtonEnabled
        {
            get
            {
                return isStartButtonEnabled;
            }
            private set
            {
                SetProperty(ref isStartButtonEnabled, value);
                if (value)
                {
                    StartButtonOpacity = 1;
                }
                else
                {
                    StartButtonOpacity = OpacityValue;
                }
            }
        }
        /// <summary>
        /// Same pattern as IsStartButtonEnabled, for the pause button.
        /// </summary>
        public bool IsPauseButtonEnabled
        {
            get
            {
                return isPauseButtonEnabled;
            }
            private set
            {
                SetProperty(ref isPauseButtonEnabled, value);
                if (value)
                {
                    PauseButtonOpacity = 1;
                }
                else
                {
                    PauseButtonOpacity = OpacityValue;
                }
            }
        }
        

        /// <summary>
        /// Same pattern as IsStartButtonEnabled, for the trash button.
        /// </summary>
        public bool IsTrashButtonEnabled
        {
            get
            {
                return isTrashButtonEnabled;
            }
            private set
            {
                SetProperty(ref isTrashButtonEnabled, value);
                if (value)
                {
                    TrashButtonOpacity = 1;
                }
                else
                {
                    TrashButtonOpacity = OpacityValue;
                }
            }
        }
        public double TrashButtonOpacity
        {
            get
            {
                return trashButtonOpacity;
            }
            set
            {
                SetProperty(ref trashButtonOpacity, value);
            }
        }

        /// <summary>
        /// Same pattern as IsStartButtonEnabled, for the parameters button.
        /// </summary>
        public bool IsEventParametersEnabled
        {
            get
            {
                return isEventParametersEnabled;
            }
            private set
            {
                SetProperty(ref isEventParametersEnabled, value);
                if (value)
                {
                    EventParametersButtonOpacity = 1;
                }
                else
                {
                    EventParametersButtonOpacity = OpacityValue;
                }
            }
        }
        public double PauseButtonOpacity
        {
            get
            {
                return pauseButtonOpacity;
            }
            set
            {
                SetProperty(ref pauseButtonOpacity, value);
            }
        }
        public double StartButtonOpacity
        {
            get
            {
                return startButtonOpacity;
            }
            set
            {
                SetProperty(ref startButtonOpacity, value);
            }
        }

        public double EventParametersButtonOpacity
        {
            get
            {
                return eventParametersButtonOpacity;
            }
            set
            {
                SetProperty(ref eventParametersButtonOpacity, value);
            }
        }

        /// <summary>
        /// Each of the four setButtons methods sets all four buttons, so the one called last fully
        /// decides the state; here only pause is off.
        /// </summary>
        public void setButtonsForPlayEnabled()
        {
            IsStartButtonEnabled = true;
            IsPauseButtonEnabled = false;
            IsEventParametersEnabled = true;
            IsTrashButtonEnabled = true;
        }
        /// <summary>
        /// The reverse of the previous state for start, pause and trash: pause and parameters on,
        /// start and trash off.
        /// </summary>
        public void setButtonsForPlayDisabled()
        {
            IsPauseButtonEnabled = true;
            IsStartButtonEnabled = false;
            IsEventParametersEnabled = true;
            IsTrashButtonEnabled = false;
        }
        

        /// <summary>
        /// Start and pause off, parameters and trash left usable.
        /// </summary>
        public void setButtonsForCompleted()
        {
            IsStartButtonEnabled = false;
            IsPauseButtonEnabled = false;
            IsEventParametersEnabled = true;
            IsTrashButtonEnabled = true;
        }
        /// <summary>
        /// Turns every button off, each opacity going to OpacityValue.
        /// </summary>
        public void setNoButtons()
        {
            IsStartButtonEnabled = false;
            IsPauseButtonEnabled = false;
            IsEventParametersEnabled = false;
            IsTrashButtonEnabled = false;
        }
        /// <summary>
        /// An unset folder reads as the text looked up for SimulationPage_NoFolder; ToJSONString
        /// also reads through this getter.
        /// </summary>
        public string SimulationFolder
        {
            get
            {
                if (simulationFolder == null || simulationFolder.Equals(string.Empty))
                {
                    return LanguagesManagement.getFromDictionaries("SimulationPage_NoFolder");
                }
                return simulationFolder;
            }
            set
            {
                SetProperty(ref simulationFolder, value);
            }
        }
        public bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                SetProperty(ref visible, value);
            }
        }
        public bool SimulationEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                SetProperty(ref isEnabled, value);
            }
        }

        public string WhereIsTheSimulation
        {
            get
            {
                return whereIsTheSimulation;
            }
            set
            {
                SetProperty(ref whereIsTheSimulation, value);
            }
        }
        /// <summary>
        /// Skipped by Newtonsoft serialization. The setter always rewrites WhereIsTheSimulation
        /// with the new file name and sets Visible true, even when the name is unchanged or empty.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string NameOfTheSimulationFile
        {
            get
            {
                return nameOfTheSimulationFile;
            }
            set
            {
                SetProperty(ref nameOfTheSimulationFile, value);
                WhereIsTheSimulation = "The simulation has been saved in " + nameOfTheSimulationFile;
                Visible = true;
            }
        }

        /// <summary>
        /// Compares with Object.Equals, so strings compare by content and boxed values by value; on
        /// a change it stores the value and raises PropertyChanged with the caller's property name.
        /// Returns whether a change happened, so setting Columns to 10 twice raises the event once.
        /// </summary>
        bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            if (Object.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);

            return true;
        }

        // This method is called by the Set accessor of each property.  
        // The CallerMemberName attribute that is applied to the optional propertyName 
        // parameter causes the property name of the caller to be substituted as an argument.  
        public void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Opacity given to disabled buttons; static, so one value serves every instance.
        /// </summary>
        [NonSerialized]
        static double OpacityValue = 1d;

        /// <summary>
        /// UI state fields are NonSerialized, so after runtime deserialization they come back as
        /// their defaults (false, 0, null) until a setButtons method or setter runs.
        /// </summary>
        [NonSerialized]
        bool isStartButtonEnabled;
        [NonSerialized]
        bool isPauseButtonEnabled;
        [NonSerialized]
        double pauseButtonOpacity;
        [NonSerialized]
        double startButtonOpacity;
        [NonSerialized]
        bool isEventParametersEnabled;
        [NonSerialized]
        double eventParametersButtonOpacity;
        [NonSerialized]
        bool isTrashButtonEnabled;
        [NonSerialized]
        double trashButtonOpacity;

        [NonSerialized]
        string simulationFolder;

        [NonSerialized]
        bool visible;
        [NonSerialized]
        bool isEnabled;
        [NonSerialized]
        string whereIsTheSimulation;
        [NonSerialized]
        string nameOfTheSimulationFile;
        [NonSerialized]
        string timeLeftString;


        /// <summary>
        /// Fields without NonSerialized form the state kept by runtime serialization.
        /// </summary>
        string name;
        int hours;
        int minutes;
        string folder;
        string secondaryFolder1;
        string secondaryFolder2;
        string secondaryFolder3;
        string secondaryFolder4;
        string secondaryFolder5;
        string secondaryFoldersString;
        int columns;
        int rows;
        string overlay;
        string folderToSave;
        TimeSpan timeLeft;
        int timeToProcessATile;
        bool isOptimizedFillingToggled;
        bool isAutomaticFillingToggled;
        bool isUserValidationToggled;
        /// <summary>
        /// Unlike the fields around it this one is NonSerialized, though ToJSONString still writes
        /// it.
        /// </summary>
        [NonSerialized]
        bool isCoverToggled;
        int numberOfTilesPerPicture;
        int p1;
        int p2;
        bool isItAPrintEvent;
        bool isItADigitalEvent;
        bool isItLongRun;
        string background;
        bool isItFinished;
        bool didItFinishInDemo;
        bool mustUpload;
        int dpi;
        double paperWidth;
        double paperHeight;
        /// <summary>
        /// Backs TheIndividual; Clone copies it through Individual.Clone and the text form stores
        /// it as Newtonsoft JSON.
        /// </summary>
        Individual individual;
    }
}
