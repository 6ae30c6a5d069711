/*
 * Cleans the file named by the first argument, replacing with the second, then prints what the
 * cleaner reports.
 */
using System;
using Evveto.Fml.Cleaner;

// Usage: dotnet run --project example -- path/to/file.fml "?"
FmlCleaner cleaner = new FmlCleaner();
Console.WriteLine(cleaner.Execute(args[0], args[1]));
Console.WriteLine(cleaner.TotalIllegalCharacters);
Console.Write(cleaner.IllegalCharactersList);
Console.WriteLine(cleaner.ErrorMessage);
