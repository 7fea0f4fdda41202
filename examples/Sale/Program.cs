using System;
using System.IO;
using HardwareLibrary;

// A point-of-sale program's part: create EasyIntegrator, load the setup, fill the sale, call, print the result.
// Start the local processor stand-in first: python3 stubs/standins/serve.py local
internal static class Program
{
    private static int Main()
    {
        var ei = new EasyIntegrator();
        ei.DocParams.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.xml"));
        ei.LoadSetup();

        ei.TransFields.AmountTotal = 24.95M;
        ei.TransFields.Cashier = "Ann";
        ei.TransFields.TransactionReference = "INV-1042";
        ei.TransFields.AccountData = ";4111111111111111=" + DateTime.Now.AddYears(2).ToString("yyMM") + "1010000000000?";

        bool approved = ei.Transaction("CreditSale");

        Console.WriteLine("Status:   " + (approved ? "Approved" : "Not approved"));
        Console.WriteLine("Message:  " + ei.ResultsFields.ResultMessage);
        Console.WriteLine("Approval: " + ei.ResultsFields.ApprovalNumberResult);
        Console.WriteLine("Account:  " + ei.ResultsFields.MaskedAccount + " " + ei.ResultsFields.AccountCardType);
        Console.WriteLine("Receipt:");
        Console.WriteLine(ei.ResultsFields.Receipt);
        return approved ? 0 : 1;
    }
}
