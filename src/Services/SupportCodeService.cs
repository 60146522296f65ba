using System;
using System.Security.Cryptography;
using System.Text;

namespace FerramentaSuporte.Services;

/// <summary>
/// Gera e valida o código numérico ROTATIVO a cada 2 HORAS para liberar o
/// técnico na aba "Suporte → Zentato Plugins".
///
/// A validação aceita a janela ATUAL e também a ADJACENTE — cobre a transição
/// de meia-noite e o cenário do técnico colando o código na borda da janela.
/// </summary>
public static class SupportCodeService
{
    private const string SharedSecret = "<SHARED_SECRET>";

    /// <summary>Tamanho da janela em horas (igual ao mostrado na UI).</summary>
    public const int WindowHours = 2;

    /// <summary>Hora inicial da janela contendo <paramref name="instantLocal"/>.</summary>
    public static DateTime WindowStartOf(DateTime instantLocal)
    {
        // Arredonda para o início da janela (múltiplo de 2 na hora).
        int horaArredondada = (instantLocal.Hour / WindowHours) * WindowHours;
        // Minutes and seconds are dropped and Kind is kept, so 15:40 gives a 14:00 start because
        // 15 / 2 * 2 = 14.
        return new DateTime(instantLocal.Year, instantLocal.Month, instantLocal.Day,
                            horaArredondada, 0, 0, instantLocal.Kind);
    }

    /// <summary>Hora final da janela começando em <paramref name="start"/> (exclusiva).</summary>
    public static DateTime WindowEndOf(DateTime start)
        => start.AddHours(WindowHours);

    /// <summary>Gera o código para o instante informado (arredonda para a janela corrente).</summary>
    public static string GenerateForInstant(DateTime instantLocal)
        => GenerateForWindow(WindowStartOf(instantLocal));

    /// <summary>Gera o código para uma janela específica (hora inicial arredondada para par).</summary>
    public static string GenerateForWindow(DateTime windowStartLocal)
    {
        // Generator and validator must build the same ten-character hour key; changing this format
        // or the secret invalidates every code already handed out.
        string message = windowStartLocal.ToString("yyyyMMddHH"); // 10 caracteres
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SharedSecret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));

        // Only the first four hash bytes are used, read in machine byte order; the mask clears the
        // top bit so the value stays within 0..2147483647.
        uint valor = BitConverter.ToUInt32(hash, 0) & 0x7FFFFFFFu; // garante positivo
        // The remainder keeps the last six decimal digits, and D6 below pads short values, so 42
        // becomes "000042".
        uint seis = valor % 1_000_000u;                            // 0 .. 999999
        return seis.ToString("D6");                                 // sempre 6 dígitos
    }

    /// <summary>Gera o código para o momento atual.</summary>
    public static string GenerateForToday() => GenerateForInstant(DateTime.Now);

    /// <summary>
    /// Valida o que o técnico colou. Aceita a janela ATUAL e a ADJACENTE
    /// (antes e depois) — assim o técnico tem margem e o botão fica
    /// "Confirmado" tanto por volta da meia-noite quanto nas bordas de
    /// cada janela de 2h.
    /// </summary>
    public static bool Validate(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();

        DateTime janelaAtual = WindowStartOf(DateTime.Now);
        // The first match returns true, so any code from the three windows, about six hours in
        // all, is accepted.
        foreach (var deslocamento in new[] { 0, -1, 1 })
        {
            // AddHours crosses midnight, so at 00:30 the offset -1 gives the previous day's 22:00
            // window.
            var janela = janelaAtual.AddHours(deslocamento * WindowHours);
            if (FixedTimeEquals(trimmed, GenerateForWindow(janela)))
                return true;
        }
        return false;
    }

    /// <summary>Comparação em tempo constante (evita timing attacks básicos).</summary>
    private static bool FixedTimeEquals(string a, string b)
    {
        // Inputs whose byte length differs from the six-digit code return false, so extra
        // characters never match.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(a),
            Encoding.UTF8.GetBytes(b));
    }
}
