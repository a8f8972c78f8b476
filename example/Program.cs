using System;
using System.Linq;
using FanDiag;

namespace FanDiagExample
{
    /// <summary>
    /// Stands in for the diagnostics UI: loads the fans, tests the ones named on the command line
    /// (every configured fan when none is named) and prints the results.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            using (DiagWrapper wrapper = new DiagWrapper())
            {
                string configuration = wrapper.GetConfiguration();
                Console.Write(configuration);
                string[] fans = args.Length > 0 ? args : configuration.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(',')[0]).ToArray();
                foreach (string fan in fans)
                {
                    wrapper.RunTest(0, fan, data => Console.WriteLine(data.DevId + ": " + data.PercentageComplete + "%"));
                    Console.WriteLine(wrapper.GetResults());
                    foreach (var result in wrapper.GetResultList())
                        Console.WriteLine(string.Join(", ", result.Item1, result.Item2, result.Item3, result.Item4, result.Item5));
                }
            }
        }
    }
}
