using System;
using System.Threading;

namespace MosaicManagerServer {
    public class UploaderManagement {

        public static string EventName { get; set; }
        public static bool IsRunning { get; set; }

        public static void saveData(string eventName) {
            EventName = eventName;
            IsRunning = false;
        }

        public static void Run() {
            WhatToUploadOnS3Management.CanAddAStep = true;
            IsRunning = true;

            //Sto variabile mi serve per poter fare l'uscita dal ciclo solamente quando l'ultimo upload funziona
            bool ok = true;

            //Questa è la variabile di cui sopra
            (bool, string) resultStep = (false, "");

            //Questa variabile conta gli errori consecutivi nell'upload di un file a S3: dopo tre errori si passa al file successivo.
            int errorInARow = 0;

            while(IsRunning) {
                try {
                    Console.WriteLine("ok=" + ok);
                    if(ok) {
                        resultStep = WhatToUploadOnS3Management.getFirstStep(EventName, "");
                        Console.WriteLine("FirstStep = (" + resultStep.Item1 + "," + resultStep.Item2 + ")");
                    } else if(errorInARow == 3) {
                        resultStep = WhatToUploadOnS3Management.getFirstStep(EventName, resultStep.Item2);
                        if(resultStep.Item1) {
                            errorInARow = 0;
                        } else {
                            ok = true;
                            errorInARow = 0;
                            Console.WriteLine("3.Exception in uploader management: " + resultStep.Item2);
                        }
                    }

                    if(resultStep.Item1) {
                        ok = WhatToUploadOnS3Management.uploadAllFilesOfAMosaicStep(EventName, resultStep.Item2);
                        if(ok) {
                            WhatToUploadOnS3Management.eraseStep(EventName, resultStep.Item2);
                        } else {
                            errorInARow++;
                        }
                    } else {
                        Console.WriteLine("1. Exception in uploader management: " + resultStep.Item2);
                    }
                    Thread.Sleep(2 * 1000); //Aspetto due secondi prima di controllare nuovamente se ci sono dei file da caricare.
                } catch(Exception ex) {
                    Console.WriteLine("2. Exception in uploader management: " + ex.Message);
                }
            }
        }
    }
}
