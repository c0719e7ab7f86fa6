/*
 * Supplies the ready-made text items for the coin-cell page through four independent builders:
 * cell types, replacement steps, firmware settings to recheck and startup messages. Each public
 * method builds a new list of new items through G, which passes a tone, title and detail to the
 * Kit.Item constructor and attaches a glyph. A caller can therefore change what it gets back
 * without affecting later calls. Only CellTypes and Replace take the laptop flag, which changes
 * the order or one item's tone but never the text. Nothing is kept between calls.
 */
using System.Collections.Generic;
using Kit = LanmeLio.Kit;

namespace LanmeLio.Cmos {

/// The coin-cell page: which cell a machine uses, the step-by-step replacement,
/// the firmware settings to check afterwards and the startup messages a weak cell causes.
internal static class Guidance {

    /// <summary>
    /// Returns five items in either case. A laptop puts the wired cell, the rechargeable cell and
    /// the no-separate-cell entry ahead of the CR2032, while a desktop leads with the CR2032. The
    /// how-to-tell item always comes last.
    /// </summary>
    public static List<Kit.Item> CellTypes(bool laptop) {
        var list = new List<Kit.Item>();
        var coin = G("\uE850", Kit.Tone.Info, "CR2032 coin cell (most desktops)",
                     "A flat 3 V lithium coin in a round holder on the motherboard, printed CR2032 (20 mm wide, 3.2 mm thick). Thinner CR2025 or CR2016 cells fit some holders but run out sooner. Buy the size printed on the old cell.");
        // Only the CR2032 item carries a Value, and only it is flagged PlainValue, so it is the
        // one entry showing voltage and size beside its title.
        coin.Value = "3 V · 20 mm";
        coin.PlainValue = true;
        var wired = G("\uE850", Kit.Tone.Info, "Coin cell with wires and a plug (many laptops)",
                      "Laptops often use a coin cell in a plastic sleeve with two wires and a small plug, taped somewhere on the board. Match the plug and the wire length as well as the cell size printed on the sleeve.");
        var rechargeable = G("\uE7BA", Kit.Tone.Bad, "Rechargeable ML1220 / ML2032 (some laptops)",
                             "Some laptops recharge their clock cell; these cells say ML (or VL) instead of CR. Never fit a non-rechargeable CR cell in a rechargeable slot: the board will try to charge it, and it can leak, swell or burst.");
        // The only item in this list with a chip: a Bad-tone Safety label that goes with the
        // warning about fitting a CR cell in a charging slot.
        rechargeable.Chip("Safety", Kit.Tone.Bad);
        var none = G("\uE946", Kit.Tone.Neutral, "No separate coin cell (many recent laptops)",
                     "Many thin laptops keep the clock alive from the main battery or a tiny cell soldered to the board. If the clock resets only after the main battery ran flat, the main battery is the thing to check.");
        var which = G("\uE897", Kit.Tone.Neutral, "How to tell which one you have",
                      "Read the marking on the old cell (CR or BR: single-use lithium; ML or VL: rechargeable), check your model's service manual, and look at how it connects: a holder, a wire and plug, or soldered tabs.");
        // All five items are built before this branch, so both orders hold items with identical
        // content, and only their positions differ. Adding a new cell type means adding it to both
        // branches.
        if (laptop) {
            list.Add(wired);
            list.Add(rechargeable);
            list.Add(none);
            list.Add(coin);
        } else {
            list.Add(coin);
            list.Add(wired);
            list.Add(rechargeable);
            list.Add(none);
        }
        // Appended after the branch, so it stays last whatever the machine type.
        list.Add(which);
        return list;
    }

    /// <summary>
    /// Seven steps whose numbers are part of the title strings. Reordering or inserting a step
    /// means renumbering the titles by hand. The laptop flag only raises step 3 from Neutral to
    /// Warn; desktops still see that step. Step 6 is Warn in both cases.
    /// </summary>
    public static List<Kit.Item> Replace(bool laptop) {
        return new List<Kit.Item> {
            G("\uE714", Kit.Tone.Info, "1. Note your BIOS settings first",
              "Take photos of the setup screens you changed (boot order, SATA mode, memory profile, fan curves). If BitLocker or device encryption is on, have the recovery key ready: changed firmware settings can make Windows ask for it."),
            G("\uE83E", Kit.Tone.Info, "2. Shut down fully and unplug",
              "Shut down (not sleep or hibernate; hold Shift while you click Shut down for a full shutdown), switch off the power supply and unplug the mains cable. Unplug a laptop's charger too."),
            G("\uE850", laptop ? Kit.Tone.Warn : Kit.Tone.Neutral, "3. Laptops: disconnect the main battery first",
              "Open the bottom cover and unplug the main battery connector before you touch anything else, or slide out a removable battery. Then hold the power button for about 10 seconds to drain leftover charge."),
            G("\uEA18", Kit.Tone.Info, "4. Avoid static",
              "Touch bare metal on the case first or wear an antistatic wrist strap, and work on a hard surface, not carpet. Use a plastic tool: metal tweezers can short the cell or bend the holder."),
            G("\uE72C", Kit.Tone.Info, "5. Swap the cell",
              "Note which side faces up (usually +). Press the latch to release the old cell, put the new one in the same way and make sure it sits flat. For a wired cell, push the plug fully home and fix the cell where the old one was."),
            G("\uE7BA", Kit.Tone.Warn, "6. Keep coin cells away from children",
              "A swallowed coin cell can cause severe internal burns within hours. Tape over the old cell and take it to a battery recycling point."),
            G("\uE713", Kit.Tone.Info, "7. First start",
              "Expect a message such as \"CMOS settings wrong\" or \"Press F1\". Enter setup, set the date and time, restore your settings, save and restart.")
        };
    }

    /// <summary>
    /// Seven firmware settings to recheck after the cell is replaced. All use Info tone, and the
    /// list is the same for every machine type, so there is no parameter.
    /// </summary>
    public static List<Kit.Item> BiosChecks() {
        return new List<Kit.Item> {
            G("\uE823", Kit.Tone.Info, "Date and time",
              "Set them in setup, or let Windows do it: with \"Set time automatically\" on, Windows syncs the clock once it is online."),
            G("\uE7F8", Kit.Tone.Info, "Boot mode: UEFI or Legacy (CSM)",
              "Windows installed in UEFI mode won't start in Legacy mode, and the other way round. If you see \"no bootable device\", switch the boot mode back."),
            G("\uEA18", Kit.Tone.Info, "Secure Boot",
              "Windows 11 expects Secure Boot on. Defaults usually keep it, but some boards reset it to off or to \"Other OS\"."),
            G("\uEDA2", Kit.Tone.Info, "SATA mode: AHCI, RAID or Intel RST",
              "If this differs from what Windows was installed with, Windows can stop with an INACCESSIBLE_BOOT_DEVICE blue screen. Set it back."),
            G("\uE712", Kit.Tone.Info, "Boot order",
              "Put Windows Boot Manager (or your system drive) first."),
            G("\uE950", Kit.Tone.Info, "TPM, virtualization and memory profile",
              "Firmware TPM (fTPM / PTT), virtualization (VT-x / SVM) and the XMP / EXPO memory profile often return to defaults. Turn on what you used before."),
            G("\uE945", Kit.Tone.Info, "Power and wake options",
              "Settings such as \"restore on AC power loss\", wake-on-LAN and fan curves also go back to defaults.")
        };
    }

    /// <summary>
    /// Five startup messages. The three that point at a weak or dead cell use Warn, the F1 prompt
    /// uses Info, and the closing troubleshooting item for a cell that still resets uses Neutral.
    /// </summary>
    public static List<Kit.Item> Messages() {
        return new List<Kit.Item> {
            G("\uE7BA", Kit.Tone.Warn, "\"CMOS checksum error\" (often \"Defaults loaded\")",
              "At power-on the firmware checks a checksum over the settings it keeps in battery-backed memory. If it doesn't match, the settings were lost or damaged, so it loads defaults. Once after a BIOS update or a CMOS clear: harmless. Again after every unplug: the cell is weak or dead."),
            G("\uE850", Kit.Tone.Warn, "\"CMOS battery failure\" / \"CMOS battery low\"",
              "Some boards measure the cell at power-on and warn when it is low. Replace it soon: the time and settings go at the next power cut."),
            G("\uE823", Kit.Tone.Warn, "\"CMOS date/time not set\" / \"Time-of-day clock stopped\"",
              "The clock lost power and stopped. Set the time in setup; if it happens again after unplugging, replace the cell."),
            G("\uE765", Kit.Tone.Info, "\"Press F1 to continue, F2 to enter setup\"",
              "The firmware found a problem (often lost settings) and waits for you. Enter setup, check the date and settings, save and exit."),
            G("\uE897", Kit.Tone.Neutral, "Still resetting with a new cell?",
              "Check that it is the right type, sits firmly and reads about 3 V, and that no \"Clear CMOS\" jumper or button is stuck. If it still resets, the holder or the board's clock circuit may be faulty.")
        };
    }

    /// <summary>
    /// Shared factory for every item above. Tone, title and detail go to the Kit.Item constructor,
    /// and the glyph string is set through the object initializer right after construction.
    /// </summary>
    private static Kit.Item G(string glyph, Kit.Tone tone, string title, string detail) {
        return new Kit.Item(tone, title, detail) { Glyph = glyph };
    }
}
}
