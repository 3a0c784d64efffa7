/*
 * The receive loops push into their subjects while Dispose may already have disposed them; these
 * calls then do nothing instead of throwing ObjectDisposedException.
 */
namespace Ixdalin.Net.Amc.Communications.Extensions;

using System.Reactive.Subjects;

internal static class SubjectExtensions
{
    public static void SafeOnNext<T>(this ISubject<T> subject, T value)
    {
        try
        {
            subject.OnNext(value);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public static void SafeOnError<T>(this ISubject<T> subject, Exception error)
    {
        try
        {
            subject.OnError(error);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public static void SafeOnCompleted<T>(this ISubject<T> subject)
    {
        try
        {
            subject.OnCompleted();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
