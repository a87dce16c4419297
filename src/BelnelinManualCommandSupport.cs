/*
 * Turns chat text like "/belnelin_gold 500" into a ManualCommand and an amount. TryParse returns
 * false only for blank text or an unknown command word; a known command with wrong arguments still
 * returns true, with error holding the message to show.
 */
using System;
using System.Globalization;

namespace BazaarCasino;

internal static class ManualCommandText {
    internal static bool TryParse(
        string? text,
        out ManualCommand command,
        out int amount,
        out string? error) {
        command = ManualCommand.None;
        amount = 0;
        error = null;
        string trimmed = (text ?? "").Trim();

        if (trimmed.StartsWith("/", StringComparison.Ordinal)) {
            trimmed = trimmed.Substring(1);
        }

        // A null separator array splits on any whitespace, and dropping empty entries lets extra
        // spaces between words pass.
        string[] parts = trimmed.Split(
            default(char[]),
            StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;

        if (parts[0].Equals("belnelin_blueportal", StringComparison.OrdinalIgnoreCase)) {
            command = ManualCommand.BluePortal;
            if (parts.Length != 1) {
                error = "Usage: /belnelin_blueportal";
            }
            return true;
        }
        if (!parts[0].Equals("belnelin_gold", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        command = ManualCommand.Gold;
        // NumberStyles.None accepts digits only, so "+5" or "1,000" fail; "0" or "1000001" parse
        // but set the range error, leaving amount at the parsed value.
        if (parts.Length != 2) {
            error = "Usage: /belnelin_gold <amount>";
        } else if (!int.TryParse(
                    parts[1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out amount) ||
                amount < 1 ||
                amount > 1000000) {
            error = "Choose an amount from 1 to 1,000,000 gold.";
        }
        return true;
    }
}

internal enum ManualCommand {
    None,
    BluePortal,
    Gold,
}
