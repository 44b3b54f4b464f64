/*
 * Measures CPU speed by running a fixed mix of floating-point, branching, integer, trigonometric,
 * call and array loops. getSum starts one thread per logical processor, and each thread calls
 * Mwips. Mwips keeps doubling the loop count passed to Run until a run takes long enough to time.
 * Run and its helpers PA and P3 share only the constants T, T1 and T2; all other state is local to
 * each call, so the threads share nothing but their own slot of the results array.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace BrileDex.iDSecure.Tools
{
    public static class CPU_Benchmark
    {
        /// <summary>
        /// Benchmark Whetstone (Curnow/Wichmann) em MWIPS
        /// </summary>
        public static class Whetstone
        {
            const double T = 0.499975, T1 = 0.50025, T2 = 2.0;

            /// <summary>
            /// Soma dos MWIPS obtidos rodando o benchmark ao mesmo tempo em todos os processadores
            /// </summary>
            public static int getSum()
            {
                // One thread per logical processor, all running at once, so the sum reflects the
                // whole machine under load.
                int count = Environment.ProcessorCount;
                double[] results = new double[count];
                Thread[] threads = new Thread[count];
                for (int i = 0; i < count; i++)
                {
                    // Copies i so each lambda writes its own slot; capturing i directly would see
                    // its value after the loop.
                    int n = i;
                    threads[i] = new Thread(() => results[n] = Mwips()) { IsBackground = true };
                    threads[i].Start();
                }
                double sum = 0;
                for (int i = 0; i < count; i++)
                {
                    threads[i].Join();
                    sum += results[i];
                }
                // Fractions are truncated by the cast.
                return (int)sum;
            }

            /// <summary>
            /// MWIPS de uma thread: aumenta o número de laços até medir pelo menos meio segundo
            /// </summary>
            static double Mwips()
            {
                // Starts small and doubles each pass. For example, if 100 loops take 0.5 s, the
                // result is 100 × 100 / 0.5 / 1000 = 20.
                int loop = 100;
                while (true)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    Run(loop);
                    double sec = sw.Elapsed.TotalSeconds;
                    // Stops at half a second or at 1 << 24 loops, whichever comes first.
                    if (sec >= 0.5 || loop >= 1 << 24)
                        return 100.0 * loop / sec / 1000.0;
                    loop *= 2;
                }
            }

            /// <summary>
            /// Each section scales its iteration count by loop, so doubling loop doubles all of the
            /// work.
            /// </summary>
            static void Run(int loop)
            {
                double[] e1 = new double[5];
                double x, y, z;
                int i, j, k, l;

                // Módulo 2: elementos de vetor
                e1[1] = 1.0; e1[2] = -1.0; e1[3] = -1.0; e1[4] = -1.0;
                for (i = 0; i < 12 * loop; i++)
                {
                    e1[1] = (e1[1] + e1[2] + e1[3] - e1[4]) * T;
                    e1[2] = (e1[1] + e1[2] - e1[3] + e1[4]) * T;
                    e1[3] = (e1[1] - e1[2] + e1[3] + e1[4]) * T;
                    e1[4] = (-e1[1] + e1[2] + e1[3] + e1[4]) * T;
                }

                // Módulo 3: vetor como parâmetro
                for (i = 0; i < 14 * loop; i++)
                    PA(e1);

                // Módulo 4: desvios condicionais
                j = 1;
                for (i = 0; i < 345 * loop; i++)
                {
                    j = j == 1 ? 2 : 3;
                    j = j > 2 ? 0 : 1;
                    j = j < 1 ? 1 : 0;
                }

                // Módulo 6: aritmética inteira
                j = 1; k = 2; l = 3;
                for (i = 0; i < 210 * loop; i++)
                {
                    // From j=1, k=2, l=3: j = 1·1·1 = 1, k = 6 − 4 = 2, l = 1·3 = 3. The values
                    // stay fixed, so e1[2] and e1[1] are always in range.
                    j = j * (k - j) * (l - k);
                    k = l * k - (l - j) * k;
                    l = (l - k) * (k + j);
                    e1[l - 1] = j + k + l;
                    e1[k - 1] = j * k * l;
                }

                // Módulo 7: funções trigonométricas
                x = 0.5; y = 0.5;
                for (i = 0; i < 32 * loop; i++)
                {
                    x = T * Math.Atan(T2 * Math.Sin(x) * Math.Cos(x) / (Math.Cos(x + y) + Math.Cos(x - y) - 1.0));
                    y = T * Math.Atan(T2 * Math.Sin(y) * Math.Cos(y) / (Math.Cos(x + y) + Math.Cos(x - y) - 1.0));
                }

                // Módulo 8: chamadas de procedimento
                x = 1.0; y = 1.0; z = 1.0;
                for (i = 0; i < 899 * loop; i++)
                    P3(x, y, out z);

                // Módulo 9: referências a vetor
                j = 1; k = 2; l = 3;
                e1[1] = 1.0; e1[2] = 2.0; e1[3] = 3.0;
                for (i = 0; i < 616 * loop; i++)
                {
                    e1[j] = e1[k];
                    e1[k] = e1[l];
                    e1[l] = e1[j];
                }

                // Módulo 11: funções padrão
                x = 0.75;
                for (i = 0; i < 93 * loop; i++)
                    x = Math.Sqrt(Math.Exp(Math.Log(x) / T1));
            }

            /// <summary>
            /// Six passes over elements 1 to 4; unlike the Run loop, the last element is divided by
            /// T2 instead of multiplied by T.
            /// </summary>
            static void PA(double[] e)
            {
                for (int j = 0; j < 6; j++)
                {
                    e[1] = (e[1] + e[2] + e[3] - e[4]) * T;
                    e[2] = (e[1] + e[2] - e[3] + e[4]) * T;
                    e[3] = (e[1] - e[2] + e[3] + e[4]) * T;
                    e[4] = (-e[1] + e[2] + e[3] + e[4]) / T2;
                }
            }

            /// <summary>
            /// z is an out value that the caller never reads; only the call cost is timed.
            /// </summary>
            static void P3(double x, double y, out double z)
            {
                double x1 = T * (x + y);
                double y1 = T * (x1 + y);
                z = (x1 + y1) / T2;
            }
        }
    }
}
