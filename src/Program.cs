/*
 * Reads a serial stream of 10-bit ADC samples, converts each to millivolts and keeps the latest
 * 512 in a circular buffer. Main parses options, derives the scale factor and FFT bin width, opens
 * the port, then blocks on console input while a watchdog task ends the process if the port
 * closes. DataReceviedHandler rebuilds each sample from a high byte and a low byte and passes it
 * to onSampleRecieved. Every 80 samples, onSampleRecieved windows the buffer, runs the radix-2 FFT
 * and prints the sum of corrected bin amplitudes above the high-pass cutoff, optionally skipping
 * bands around 50/100 Hz or 60/120 Hz. All state is held in static fields shared by these methods.
 */
using System;
using System.Threading.Tasks;
using System.IO.Ports;

namespace IWS940Command
{
    class Program
    {

        protected enum WindowFunction
        {
            HANNING,
            HAMMING,
            BLACKMAN_HARRIS,
            RECTANGLE

        }


        private static string port_name ;

        /// <summary>
        /// With 512 FFT points this gives bins of 1638.4 / 512 = 3.2 Hz.
        /// </summary>
        private static double sampling_frequency = 1638.4;
        private static double ADC_vref_mv = 4096;
        private static double ADC_gain = 744.192;
        /// <summary>
        /// Ten bits matches the handler's packing: 3 high bits from one byte and 7 low bits from
        /// the next.
        /// </summary>
        private static int ADC_bit = 10;
        private static int baud_rate= 38400;
        private static byte[] recv_buffer;
        private static int recv_buffer_size = 4096;

        /// <summary>
        /// Main computes this before the port opens, so no sample is scaled while it is still NaN.
        /// </summary>
        private static double LSBmV = double.NaN;

        private static SerialPort serial_port;

        /// <summary>
        /// Running sample total: modulo 512 it picks the buffer slot, modulo fft_step it paces the
        /// FFT, and Window uses it to rotate the buffer.
        /// </summary>
        private static int count = 0;

        /// <summary>
        /// Makes the handler drop the first low byte it sees, since value may not yet hold a
        /// matching high part.
        /// </summary>
        private static bool first_data = true;

        /// <summary>
        /// Kept across handler calls, so a high byte at the end of one read can pair with a low
        /// byte at the start of the next.
        /// </summary>
        private static UInt16 value = 0;

        private static bool ham50_flag = false;
        private static bool ham60_flag = false;

        /// <summary>
        /// FFT runs this many butterfly stages, and FFT_data_size is 1 &lt;&lt; 9 = 512.
        /// </summary>
        private static int FFT_bit_size = 9;
        private static int fft_step = 80;

        private static int FFT_data_size = 1 << FFT_bit_size;
        private static double[] FFT_inRe;
	private static double[] FFT_inIm;
	private static double[] FFT_outRe;
	private static double[] FFT_outIm;

        private static double FFT_bin_band_width;

        private static WindowFunction FFT_window_function = WindowFunction.HANNING;

        /// <summary>
        /// With the default cutoff, bins below index (int)(40 / 3.2) = 12 are left out of the sum.
        /// </summary>
        private static double hpf_freq = 40.0;


        static void Main(string[] args)
        {
            // A fixed culture makes double.Parse for /hpf and the "{0:f2}" output use a period as
            // the decimal separator.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;

            System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            Version ver = myAssembly.GetName().Version;
            System.Reflection.AssemblyCopyrightAttribute copyrightInformation = (System.Reflection.AssemblyCopyrightAttribute)System.Attribute.GetCustomAttribute(myAssembly, typeof(System.Reflection.AssemblyCopyrightAttribute));
            System.Reflection.AssemblyTitleAttribute titleInformation = (System.Reflection.AssemblyTitleAttribute)System.Attribute.GetCustomAttribute(myAssembly, typeof(System.Reflection.AssemblyTitleAttribute));

            string about_program = String.Format("{0:s} version {1:d}.{2:d} build {3:d}", titleInformation.Title, ver.Major, ver.Minor, ver.Build);
            string copyright_string = copyrightInformation.Copyright;
            
            
            // Options may appear in any order, and a repeated option overwrites the earlier value;
            // /port and /hpf consume the next argument, and when it is missing or unparsable the
            // exception is printed and the program returns.
            for (int i = 0; i < args.Length; i++)
            {



                switch (args[i])
                {
                    case "/?":
                        Console.WriteLine(about_program);
                        Console.WriteLine(copyright_string);
                        Console.WriteLine("http://devices-vendor.example/ http://sensor-partner.example/");
                        return;
                    case "/port":
                        try
                        {
                            port_name = args[i + 1];
                            i++;
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                            return;
                        }
                        break;
                    case "/ham60":
                        try
                        {
                            ham60_flag = true;
                        }
                        catch(Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                            return;
                        }
                        break;
                    case "/ham50":
                        try
                        {
                            ham50_flag = true;

                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                            return;
                        }
                        break;
                    case "/hpf":
                        try
                        {
                            hpf_freq = double.Parse(args[i + 1]);
                            i++;
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                            return;
                        }
                        break;
                    default:
                        Console.Error.WriteLine("Unknown option: " + args[i]);
                        return;
                }

            }



            // Millivolts per count: 4096 / 1024 / 744.192 ≈ 0.005375, so a raw reading of 675
            // becomes about 3.63 mV.
            LSBmV = ADC_vref_mv /(1 << ADC_bit) / ADC_gain;


            FFT_inRe = new double[FFT_data_size];
	        FFT_inIm = new double[FFT_data_size];
	        FFT_outRe = new double[FFT_data_size];
	        FFT_outIm = new double[FFT_data_size];

            // 3.2 Hz per bin, used to turn every frequency limit in onSampleRecieved into a bin
            // index.
            FFT_bin_band_width = sampling_frequency / FFT_data_size;



            recv_buffer = new byte[recv_buffer_size];

            // The handler is attached before Open so early data is not missed; any failure to
            // create or open the port ends the program with a message.
            try
            {
                serial_port = new SerialPort(port_name, baud_rate);
                serial_port.DataReceived += DataReceviedHandler;


                serial_port.Open();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot start to recieve: " + e.Message);
                return;
            }



            // Polls once a second and exits with -1 when the port is no longer open.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    System.Threading.Thread.Sleep(1000);

                    if (!serial_port.IsOpen)
                    {
                        Console.Error.WriteLine("Port is closed.");

                        Environment.Exit(-1);
                    }

                }
            
            });
            


            // Keeps Main alive while samples arrive on the serial event thread; pressing Enter
            // ends the program.
            Console.ReadLine();
        }



        // define callback
        private static void DataReceviedHandler(
                            object sender,
                            SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            
            if (!sp.IsOpen)
                return;

            // Reads at most the 4096-byte buffer; any further bytes stay queued in the port.
            int read = sp.Read(recv_buffer,0,Math.Min(sp.BytesToRead, recv_buffer.Length));

            for (int i = 0; i < read; i++)
            {
                // Bit 7 clear marks a byte carrying the top 3 bits, which starts a new value; bit
                // 7 set marks the low 7 bits, which complete it.
                if ((recv_buffer[i] & 0x80) == 0)
                {
                    value = (UInt16)((recv_buffer[i] & 0x07) << 7);
                }
                else
                {
                    if (first_data)
                    { 
                        first_data = false;
                        
                    }else {
                        // Example: 0x05 then 0xA3 gives (5 << 7) | 0x23 = 640 + 35 = 675.
                        value |= (UInt16)(recv_buffer[i] &0x7F);


                            onSampleRecieved(value *LSBmV);
                        
                    }


                }
            }
            
        }

        private static void onSampleRecieved(double v)
        {
            // Overwrites the oldest slot; until 512 samples have arrived, the remaining slots are
            // still zero.
            FFT_inRe[count % FFT_data_size] = v;
            FFT_inIm[count % FFT_data_size] = 0.0;



            // Also true at count 0, so the first spectrum is computed from one sample and zeros.
            if (count % fft_step == 0)
            {
                FFT(Window(FFT_inRe, FFT_window_function),FFT_inIm);
            


                double sum = 0.0;

                // Sums bins from the cutoff up to Nyquist (bin 255); with the default 40 Hz cutoff
                // it starts at bin 12, which is 38.4 Hz.
                for (int i = (int)(hpf_freq / FFT_bin_band_width); i < FFT_data_size / 2; i++)
                {

                    // At 3.2 Hz per bin this skips bins 15–16 (48–52 Hz) and 30–31 (98–102 Hz).
                    if (ham50_flag && ((((int)(48 / FFT_bin_band_width) <= i && i <= (int)(52 / FFT_bin_band_width))) || (((int)(98 / FFT_bin_band_width) <= i && i <= (int)(102 / FFT_bin_band_width)))))
                        continue;

                    // Skips bins 18–19 (58–62 Hz) and 36–38 (118–122 Hz).
                    if (ham60_flag && ((((int)(58 / FFT_bin_band_width) <= i && i <= (int)(62 / FFT_bin_band_width))) || (((int)(118 / FFT_bin_band_width) <= i && i <= (int)(122 / FFT_bin_band_width)))))
                        continue;

                    // Dividing the magnitude by N/2 = 256 gives a single-sided peak amplitude in
                    // millivolts.
                    double a = Math.Sqrt(FFT_outRe[i] * FFT_outRe[i] + FFT_outIm[i] * FFT_outIm[i]) / (FFT_data_size /2.0);
                    a = AmplitudeCorrection(a, FFT_window_function);
                    sum += a;
                }
                Console.WriteLine(string.Format("{0:f2}",sum));

            }


            count++;
        
        }


        /// <summary>
        /// Divides out the Hanning or Hamming amplitude loss using the fixed factors below; any
        /// other window returns v unchanged.
        /// </summary>
        protected static double AmplitudeCorrection(double v,WindowFunction wf)
        {
            switch (wf)
            {
                case WindowFunction.HANNING:
                    v = v/0.5;
                    break;
                case WindowFunction.HAMMING:
                    v = v / 0.538203;
                    break;

            }

            return v;
        }

        /// <summary>
        /// Returns a new array whose element i is buffer slot (i + count) mod 512 times the window
        /// coefficient, so the circular buffer is read starting at slot count mod 512; inRe itself
        /// is not changed.
        /// </summary>
        protected static double[] Window(double[] inRe, WindowFunction wf)
        {
            double r;
            double[] ret = new double[FFT_data_size];


            for (int i = 0; i < FFT_data_size; i++)
            {
                switch (wf)
                {
                    case WindowFunction.HAMMING:
                        // The denominator is N − 1, so both end points take the window's edge
                        // value (0.08 for Hamming, 0 for Hanning).
                        r = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (FFT_data_size - 1));
                        break;
                    case WindowFunction.HANNING:
                        r = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FFT_data_size - 1));
                        break;
                    case WindowFunction.BLACKMAN_HARRIS:

                        r = 0.35875 - 0.48829 * Math.Cos(2 * Math.PI * i / (FFT_data_size - 1)) +

                            0.14128 * Math.Cos(4 * Math.PI * i / (FFT_data_size - 1)) - 0.01168 * Math.Cos(6 * Math.PI * i / (FFT_data_size - 1));


                        break;

                    case WindowFunction.RECTANGLE:
                        r = 1.0;
                        break;

                    default:
                        r = 1.0;
                        break;
                }

                ret[i] = inRe[(i + count) % FFT_data_size] * r;
            }


            return ret;
        
        }

        /// <summary>
        /// Iterative radix-2 decimation-in-time FFT: it copies the inputs into FFT_outRe/FFT_outIm
        /// in bit-reversed order, then runs 9 in-place stages and leaves the spectrum in those
        /// static arrays for onSampleRecieved.
        /// </summary>
        protected static void FFT(double[] inRe, double[] inIm)
        {
	        int[] bitReversalArray = BitReversalArray(FFT_data_size);

	        for (int i = 0; i < FFT_data_size; i++) {
		        FFT_outRe[i] = inRe[bitReversalArray[i]];
		        FFT_outIm[i] = inIm[bitReversalArray[i]];
	        }

	        for (int stage = 1; stage <= FFT_bit_size; stage++) {
		        // At stage s each butterfly spans D = 2^s entries and pairs entries H = D/2 apart;
		        // stage 9 pairs i with i + 256.
		        int butterflyDSize = 1 << stage;
		        int butterflyHSize = butterflyDSize >> 1;
		        int butterflyGSize = butterflyDSize >> 1;

		        double wRe = 1.0;
		        double wIm = 0.0;

		        // The twiddle starts at 1 and is multiplied by e^(−iπ/H) after each group, so
		        // group k uses e^(−2πik/D) without a Cos or Sin call per butterfly.
		        double wStepRe = Math.Cos(Math.PI / butterflyHSize);
		        double wStepIm = -Math.Sin(Math.PI / butterflyHSize);

		        for (int butterflyGIndex = 0; butterflyGIndex < butterflyGSize; butterflyGIndex++) {
			        int index1 = butterflyGIndex;
			        while (index1 < FFT_data_size) { 
				        int index2 = index1 + butterflyHSize;

				        double dwRe = FFT_outRe[index2] * wRe - FFT_outIm[index2] * wIm;
				        double dwIm = FFT_outRe[index2] * wIm + FFT_outIm[index2] * wRe;

				        FFT_outRe[index2] = FFT_outRe[index1] - dwRe;
				        FFT_outIm[index2] = FFT_outIm[index1] - dwIm;

				        FFT_outRe[index1] += dwRe;
				        FFT_outIm[index1] += dwIm;

				        index1 += butterflyDSize;
			        }

			        double tmp = wRe*wStepRe - wIm*wStepIm;
			        wIm = wRe*wStepIm + wIm*wStepRe;
			        wRe = tmp;
		        }
	        }
        }


        /// <summary>
        /// Builds the bit-reversal permutation by doubling; for size 8 it goes 0,4 then 0,4,2,6
        /// then 0,4,2,6,1,5,3,7. The size must be a power of two.
        /// </summary>
        protected static int[] BitReversalArray(int arraySize)
        {
	        int[] intArray = new int[arraySize];

	        int reversedBit = arraySize >> 1;

	        intArray[0] = 0;

	        for (int i = 1; i < arraySize; i <<= 1) {
		        for (int j = 0; j < i; j++)
			        intArray[j + i] = intArray[j] + reversedBit;

		        reversedBit >>= 1;
	        }

	        return intArray;
        }



    }
}
