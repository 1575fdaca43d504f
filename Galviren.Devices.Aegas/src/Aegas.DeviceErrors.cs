/*
 * Turns numeric status codes from a fiscal cash register and from an SFS service into
 * CommunicationException instances carrying a Slovak message. ThrowEx handles the device's own
 * code table, and ThrowSFSEx handles a separate table of negative SFS codes. Each method starts
 * from a generic "unknown error" text, lets a switch overwrite it for codes that have a known
 * description, and then throws unconditionally with ErrorCode set to the raw code. Neither method
 * returns normally, so a call to either one ends the calling path unless the exception is caught
 * further up. The two methods share no state.
 */
using Sarah;

namespace Galviren.Devices.Aegas
{
    public partial class Aegas : IOutputDriver, System.IDisposable, ICashEKasa, ICash, ICustomerDisplay, IEKasaRegisterLocation, ITerminal, ITerminalPrintCopyLast
    {
        /// <summary>
        /// Maps a device status code to a Slovak message and throws. It is declared void, so a
        /// non-void caller still needs its own return or throw after the call to satisfy the
        /// compiler.
        /// </summary>
        private void ThrowEx(int code)
        {
            // Fallback text ("unknown error") is kept for every code that a case below leaves
            // untouched. For example, ThrowEx(7) hits "case 7: break;" and throws with this text
            // and ErrorCode 7.
            string mes = "Neznáma chyba.";
            // Cases that contain only break behave exactly like the default branch. Codes with no
            // case at all, such as 134 to 143 or 182 to 207, also fall to default and keep the
            // fallback text.
            switch (code)
            {
                // Codes -1 to -5 share their numbers with ThrowSFSEx codes, but the texts differ:
                // -1 here means "command was not processed", while there it means "SFS error".
                // Both methods put the raw code into ErrorCode, so a handler cannot tell from
                // ErrorCode alone which table produced -1, -2 or -3.
                case -1: mes = "Príkaz nebol spracovaný"; break;
                case -2: break;
                case -3: mes = "Chybná odpoveď."; break;
                case -4: break;
                case -5: break;
                // Codes 0 and 6 set an empty message. The exception below is still thrown for
                // them, built with an empty string instead of the fallback text, and with
                // ErrorCode 0 or 6.
                case 0: mes = ""; break;
                case 1: break;
                case 2: break;
                case 3: break;
                // Code 4 reports that data is unavailable or that a command is still being
                // processed. It is thrown like any other code, and nothing here separates such a
                // passing state from a hard failure.
                case 4: mes = "Dáta nedostupné / Prebieha spracovanie príkazu"; break;
                case 5: break;
                case 6: mes = ""; break;
                case 7: break;
                case 8: break;
                case 9: break;
                case 10: break;
                case 11: break;
                case 12: break;
                case 13: break;
                case 14: break;
                case 15: break;
                case 16: break;
                case 17: break;
                case 18: break;
                case 19: break;
                case 20: break;
                // Code 21 is the negative acknowledgement (NACK) entry. Its text says the device
                // answered with ERR plus an error code.
                case 21: mes = "Chyba (NACK) ERR + kód chyby"; break;
                case 22: break;
                case 23: break;
                case 24: break;
                case 25: break;
                case 26: break;
                case 27: break;
                case 28: break;
                case 29: break;
                case 30: break;
                case 31: break;
                // Codes 32 to 54 describe rejected commands: wrong item count or length, unknown
                // tender, bad totals, disallowed characters, wrong password, repeated
                // fiscalization and wrong VAT (DPH). Many of these strings end with a trailing
                // space, which shows up if the message is concatenated or compared.
                case 32: mes = "nesprávny počet položiek v príkaze "; break;
                case 33: mes = "nesprávny počet znakov v niektorej položke príkazu "; break;
                case 34: mes = "neznáme platidlo "; break;
                case 35: mes = "cena Celkom je nesprávna "; break;
                case 36: mes = "cena Celkom nie je v minimálnom platidle "; break;
                case 37: mes = "v položkách platby nie sú žiadne znaky "; break;
                case 38: mes = "v položke Ponúknutá suma alebo Cena celkom je chyba "; break;
                case 39: mes = "v položke Kurz je chyba "; break;
                case 40: mes = "v položke Popis sú nepovolené znaky "; break;
                case 41: mes = "duplicitná hondota, už bola použitá "; break;
                case 42: mes = "preplatenie platidlom nie je povolené "; break;
                case 43: break;
                case 44: break;
                case 45: break;
                case 46: break;
                case 47: break;
                // Code 48 and the range 64 to 70 cover hardware and link problems. These include a
                // disconnected printer, a communication timeout, a bad BCC in the command from the
                // PC, date/time format errors and line numbering errors.
                case 48: mes = "odpojená tlačiareň /prerušený loop na doske FM/ "; break;
                case 49: mes = "nesprávne heslo v príkaze vyžadujúcom heslo "; break;
                case 50: mes = "odmietnutie opätovnej fiskalizácie /FM už je zfiskalizovaný/ "; break;
                case 51: mes = "odmietnutie ďalšieho otvorenia dňa do 24:00h po vykonanej závierke "; break;
                case 52: mes = "neznámy, alebo nepovolený príkaz v danom stave FM "; break;
                case 53: mes = "neúspešná fiskalizácia, lebo FP nie je vložená alebo nie je čistá "; break;
                case 54: mes = "nesprávna DPH v príkaze "; break;
                case 55: break;
                case 56: break;
                case 57: break;
                case 58: break;
                case 59: break;
                case 60: break;
                case 61: break;
                case 62: break;
                case 63: break;
                case 64: mes = "chyba časovania komunikácie, zariadenie ukončilo komunikáciu "; break;
                case 65: mes = "chybné BCC v príkaze od PC, /a doposiaľ aj chyba číslovania riadku príkazu/ "; break;
                case 66: mes = "nesprávny formát dátumu, času "; break;
                case 67: mes = "chyba číslovania riadkov v príkazoch /rozdelenie chyby 41H/ "; break;
                case 68: break;
                case 69: break;
                case 70: mes = "nastavovaný dátum do RTC je menší ako dátum poslednej DU z FP ak DU existuje a ak FM je zfiskalizovaný "; break;
                case 71: break;
                case 72: break;
                case 73: break;
                case 74: break;
                case 75: break;
                case 76: break;
                case 77: break;
                case 78: break;
                case 79: break;
                // Codes 80 to 89 concern the FP and the μSD card used for the ELJ record. The
                // cases cover a card not inserted, a foreign card (different SN and DKP), limits
                // reached, an empty FP, write errors and a full card, and code 86 reports a
                // disconnected display.
                case 80: mes = "nevložená FP "; break;
                case 81: mes = "cudzia FP /iné SN a DKP/ "; break;
                case 82: mes = "FP s dosiahnutými limitmi "; break;
                case 83: mes = "čistá FP /FP bez zápisov/ "; break;
                case 84: mes = "nezasunutá μSD karta pre kontrolný záznam (ELJ) "; break;
                case 85: mes = "cudzia μSD karta /iné SN a DKP/ "; break;
                case 86: mes = "odpojený displej "; break;
                case 87: mes = "chybný zápis do μSD karty "; break;
                case 88: mes = "chybný zápis do FP "; break;
                case 89: mes = "SD karta je zapísaná do max. kapacity "; break;
                case 90: break;
                case 91: break;
                case 92: break;
                case 93: break;
                case 94: break;
                case 95: break;
                // Codes 96 to 109 are refusals tied to device state. Several texts name the state
                // (S120 to S124) and the few commands still allowed in it, such as Get variable.
                case 96: mes = "chyba parametra v príkaze  / neexistujúci UUID "; break;
                case 97: mes = "odmietnutie príkazu otvorenia účtenky z dôvodu prechodu 24:00h bez závierky "; break;
                case 98: mes = "odmietnutie iného príkazu ako potvrdenie o servisnej prehliadke a Get variable "; break;
                case 99: mes = "odmietnutie iného príkazu ako potvrdenie o zostatkoch DU vo FP a Get variable "; break;
                case 100: mes = "odmietnutie príkazu zmeň heslo z dôvodu, že HW prepínač je v polohe nedovoľujúcej meniť heslo tzn. v tejto polohe platí default heslo. "; break;
                // Code 101 rejects a second closing on the same day, whereas code 51 rejects
                // reopening the day before 24:00 after a closing was made.
                case 101: mes = "V tento deň už nie je možné vykonať uzávierku. Jedna už bola vykonaná."; break;
                case 102: mes = "Odmietnutie príkazu vykonania servisnej prehliadky, nakoľko doposiaľ nebola oznamovaná informácia o tejto potrebe. "; break;
                case 103: mes = "Odmietnutie príkazu z dôvodu, že SPI nebola identifikovaná, tzn. , že došlo k HW závade na SPI odstrániteľnej len servisným zásahom. Zariadenie je v stave S120. Povolený príkaz GET variable. "; break;
                case 104: mes = "Odmietnutie príkazu z dôvodu, že nastala závada pri zápise dát –back up údajov do SPI, tzn., že došlo k HW závade na SPI., ktorú je možné odstrániť výmazom back up údajov a následným zápisom aktuálnych back up údajov. Zariadenie je v stave S121. Povolený príkaz GET variable a príkaz obnovy SPI.=kode 78H. "; break;
                case 105: mes = "Odmietnutie príkazu z dôvodu, že nastala závada pri zápise dát do MMC. FM bude v stave S122. Povolené príkazy sú Get variable, Get back up, Test HW. "; break;
                case 106: mes = "Odmietnutie príkazu z dôvodu, že nastala závada na RTC /RTC dáva nereálne dátumy a časy/. FM bude v stave S123. Povolené príkazy sú Get variable, Get back up, Test HW. "; break;
                case 107: mes = "Odmietnutie prikazu z dôvodu, že nastala závada na FP počas zápisu dát. FM bude  v stave S124. Povolené príkazy sú Get variable. "; break;
                case 108: mes = "Odmietnutie príkazu init FM z dôvodu, že síce SN a DKP, MMC a SN, FP a SN, DKP FM sú zhodné, ale dátum a číslo poslednej závierky z FP a dátum a číslo poslednej závierky z ELJ nie sú zhodné. "; break;
                case 109: mes = "Chyba overenia CRC ELJ. CRC z ELJ nie je totožné s CRC z ELJ uložené vo FP. "; break;
                case 110: break;
                case 111: break;
                case 112: break;
                case 113: break;
                case 114: break;
                case 115: break;
                case 116: break;
                case 117: break;
                case 118: break;
                case 119: break;
                case 120: break;
                case 121: break;
                case 122: break;
                case 123: break;
                case 124: break;
                case 125: break;
                case 126: break;
                case 127: break;
                case 128: break;
                // Codes 129 to 133 check payments against the minimum tender and against
                // overpayment. For example, 133 rejects an offered amount larger than the amount
                // still due.
                case 129: mes = "Ponúknutá suma nie je násobkom minimálneho platidla hlavnej meny(mena 16 alebo platidlo s kurzom 0) ide o chybu parametra v príkaze. "; break;
                case 130: mes = "Minimálne platidlo akumulátorov 1..16 pri zadefinovanom kurze 0 (čiže hlavná mena je platidlo 16) nie je násobkom najmenšej možnej jednotky čiže vmp.(virtuálne minimálne platidlo) toto nastane iba ak virtuál min. teraz natvrdo=0.01 by nebolo celistvým násobkom min. platidiel, tak to nastane a vysvieti sa chyba parametra. "; break;
                case 131: mes = "Ponúknutá suma vedľajších mien nie je násobkom minimálneho platidla týchto mien. Ide o platidlo zahr. mena, keď by ponúknutá suma nebola celistvým násobkom min. platidla danej zahr. meny, chyba parametra. "; break;
                case 132: mes = "Virtuálne minimálne platidlo, alebo minimálne platidlo je nulové. Chyba nastavenia min. platidla. "; break;
                case 133: mes = "Preplatenie nie je dovolené. Ponúknutá suma je väčšia ako suma na doplatenie. Ide o nedovolene preplatenie. "; break;
                // Codes 144 to 181 reuse the texts of ThrowSFSEx: 144 matches -2, 145 matches -10,
                // 146 matches -12, and 147 to 179 match -100 to -132 one for one. So code n here
                // carries the text of -(n - 47) there; for example, 160 maps to -113, the rule
                // against a VAT breakdown on invoice payments, deposits and withdrawals.
                case 144: mes = "Zlé vstupné hodnoty."; break;
                case 145: mes = "Chyba v podpise dátovej správy."; break;
                case 146: mes = "Nesprávny formát certifikátu."; break;
                case 147: mes = "Nesprávna hodnota PKP."; break;
                case 148: mes = "DIČ v dátovej správe sa nezhoduje s DIČ z certifikátu."; break;
                case 149: mes = "Kód ORP v dátovej správe sa nezhoduje s kódom ORP z certifikátu."; break;
                case 150: mes = "Dátum a čas vyhotovenia dokladu je neskorší ako dátum a čas spracovania."; break;
                case 151: mes = "Dátum a čas vytvorenia dokladu je neskorší ako dátum a čas spracovania."; break;
                case 152: mes = "Dátum a čas vytvorenia dokladu je skorší ako dátum a čas spracovania."; break;
                case 153: mes = "Dátum a čas vyhotovenia dokladu je skorší ako dátum a čas spustenia systému."; break;
                case 154: mes = "Dátum a čas vytvorenia dokladu je skorší ako dátum a čas spustenia systému."; break;
                case 155: mes = "Dátum a čas vytvorenia údajov o polohe je neskorší ako dátum a čas spracovania. "; break;
                case 156: mes = "Dátum a čas vytvorenia údajov o polohe je skorší ako dátum a čas spracovania."; break;
                case 157: mes = "Dátum a čas vytvorenia údajov o polohe je skorší ako dátum a čas spustenia systému."; break;
                case 158: mes = "Nesprávna hodnota OKP"; break;
                case 159: mes = "Číslo faktúry musí byť vyplnené pre typ dokladu: Úhrada faktúry."; break;
                case 160: mes = "Rozpis DPH nesmie byť vyplnené pre typ dokladu: Úhrada faktúry, Vklad, Výber. "; break;
                case 161: mes = "Typ dokladu: Úhrada faktúry, Vklad, Výber nesmie obsahovať položky."; break;
                case 162: mes = "Číslo faktúry nesmie byť vyplnené pre typ dokladu: Pokladničný doklad, Neplatný doklad, Vklad, Výber."; break;
                case 163: mes = "Typ dokladu: Pokladničný doklad, Neplatný doklad musí obsahovať položky."; break;
                case 164: mes = "Pre typ položky: Vrátená, Opravná musí byť vyplnené referenčné číslo dokladu, ku ktorému sa vrátenie, oprava vzťahuje."; break;
                case 165: mes = "Pre typ položky: Kladná, Vrátené obaly, Zľava, Odpočítaná záloha nesmie byť vyplnené referenčné číslo dokladu"; break;
                case 166: mes = "Rozpis DPH musí byť vyplnené pre typ dokladu: Pokladničný doklad, Neplatný doklad. "; break;
                case 167: mes = "Suma dane základnej sadzby a Základ základnej sadzby dane musia byť vyplnené obe, alebo ani jedno."; break;
                case 168: mes = "Suma dane zníženej sadzby a Základ zníženej sadzby dane musia byť vyplnené obe, alebo ani jedno."; break;
                case 169: mes = "ID kupujúceho a Typ ID kupujúceho musia byť vyplnené obe, alebo ani jedno."; break;
                case 170: mes = "ID kupujúceho a Typ ID kupujúceho nesmú byť vyplnené pre typ dokladu: Neplatný doklad, Vklad, Výber. "; break;
                case 171: mes = "Číslo paragónu je povinné v prípade evidovania paragónu."; break;
                case 172: mes = "Číslo paragónu môže byť vyplnené iba v prípade evidovania paragónu."; break;
                case 173: mes = "Paragón nie je možné zaevidovať pre typ dokladu: Neplatný doklad, Vklad, Výber. "; break;
                case 174: mes = "Typ položky: Kladná nesmie mať zápornú cenu"; break;
                case 175: mes = "Typ položky: Vrátené obaly, Vrátená, Zľava, Odpočítaná záloha, Výmena poukazu nesmie mať kladnú cenu. "; break;
                case 176: mes = "ID predávajúceho a Typ ID predávajúceho musia byť vyplnené obe, alebo ani jedno. "; break;
                case 177: mes = "Pre priradenie dane: 20, 10 nesmie byť vyplnená Slovná informácia."; break;
                case 178: mes = "Pre typ položky: Kladná, Vrátené obaly, Vrátená, Zľava, Odpočítaná záloha nesmie byť vyplnené Číslo jednoúčelového poukazu."; break;
                case 179: mes = "Nesprávna časová zóna. "; break;
                // Code 180 matches SFS code -8, which says the integration interface version is no
                // longer supported.
                case 180: mes = "Táto verzia integračného rozhrania už nie je naďalej podporovaná."; break;
                // Code 181 matches SFS code -13 but adds a second sentence after a newline. Any
                // display of this message has to cope with more than one line.
                case 181: mes = "Použitý certifikát nie je platný.\nZažiadajte si o nový certifikát na portáli Finančnej správy."; break;
                // Codes 208 and 209 are file errors (file not found, and read or write failure),
                // 253 is a PPEKK error and 254 a database error.
                case 208: mes = "Súbor sa nenašiel"; break;
                case 209: mes = "Chyba čítania alebo zapisovania do súboru"; break;
                case 253: mes = "Chyba PPEKK (podľa 1.1 zoznamu špecifických chýb PPEKK)"; break;
                case 254: mes = "Chyba databázy"; break;
                // Every other value, including any code above 254 or below -5, keeps the fallback
                // text.
                default: break;
            }
            // ErrorCode keeps the raw input code, so a handler can branch on the number even when
            // the message is the generic fallback or empty.
            throw new CommunicationException(mes) { ErrorCode = code };
        }

        /// <summary>
        /// Maps a negative SFS result code to a Slovak message and throws. Being internal rather
        /// than private, it can also be called from other types in the same assembly.
        /// </summary>
        internal void ThrowSFSEx(int code)
        {
            // This fallback text ("unknown SFS error") differs from the one in ThrowEx. An
            // untranslated SFS code can therefore still be told apart by its message from an
            // untranslated device code.
            string mes = "Neznáma chyba SFS.";
            switch (code)
            {
                // Only negative codes are listed here. A zero or positive value reaches default:
                // ThrowSFSEx(5), for example, throws "Neznáma chyba SFS." with ErrorCode 5.
                case -1: mes = "Chyba SFS"; break;
                case -2: mes = "Zlé vstupné hodnoty."; break;
                case -3: mes = "Neplatná sadzba DPH."; break;
                case -8: mes = "Táto verzia integračného rozhrania už nie je naďalej podporovaná."; break;
                // Codes -9 and -11 only break, and gaps such as -4 to -7 or -14 to -99 have no
                // case. All of them keep the fallback text.
                case -9: break;
                case -10: mes = "Chyba v podpise dátovej správy."; break;
                case -11: break;
                case -12: mes = "Nesprávny formát certifikátu."; break;
                case -13: mes = "Použitý certifikát nie je platný."; break;
                // Codes -100 to -132 carry the same texts as ThrowEx codes 147 to 179, apart from
                // trailing spaces and final periods in a few strings. When a message is edited,
                // its twin in the other table has to be changed as well if the two should stay
                // identical.
                case -100: mes = "Nesprávna hodnota PKP."; break;
                case -101: mes = "DIČ v dátovej správe sa nezhoduje s DIČ z certifikátu."; break;
                case -102: mes = "Kód ORP v dátovej správe sa nezhoduje s kódom ORP z certifikátu."; break;
                case -103: mes = "Dátum a čas vyhotovenia dokladu je neskorší ako dátum a čas spracovania."; break;
                case -104: mes = "Dátum a čas vytvorenia dokladu je neskorší ako dátum a čas spracovania."; break;
                case -105: mes = "Dátum a čas vytvorenia dokladu je skorší ako dátum a čas spracovania."; break;
                case -106: mes = "Dátum a čas vyhotovenia dokladu je skorší ako dátum a čas spustenia systému."; break;
                case -107: mes = "Dátum a čas vytvorenia dokladu je skorší ako dátum a čas spustenia systému."; break;
                case -108: mes = "Dátum a čas vytvorenia údajov o polohe je neskorší ako dátum a čas spracovania."; break;
                case -109: mes = "Dátum a čas vytvorenia údajov o polohe je skorší ako dátum a čas spracovania."; break;
                case -110: mes = "Dátum a čas vytvorenia údajov o polohe je skorší ako dátum a čas spustenia systému."; break;
                case -111: mes = "Nesprávna hodnota OKP."; break;
                case -112: mes = "Číslo faktúry musí byť vyplnené pre typ dokladu: Úhrada faktúry."; break;
                case -113: mes = "Rozpis DPH nesmie byť vyplnené pre typ dokladu: Úhrada faktúry, Vklad, Výber."; break;
                case -114: mes = "Typ dokladu: Úhrada faktúry, Vklad, Výber nesmie obsahovať položky."; break;
                case -115: mes = "Číslo faktúry nesmie byť vyplnené pre typ dokladu: Pokladničný doklad, Neplatný doklad, Vklad, Výber."; break;
                case -116: mes = "Typ dokladu: Pokladničný doklad, Neplatný doklad musí obsahovať položky."; break;
                case -117: mes = "Pre typ položky: Vrátená, Opravná musí byť vyplnené referenčné číslo dokladu, ku ktorému sa vrátenie, oprava vzťahuje."; break;
                case -118: mes = "Pre typ položky: Kladná, Vrátené obaly, Zľava, Odpočítaná záloha nesmie byť vyplnené referenčné číslo dokladu."; break;
                case -119: mes = "Rozpis DPH musí byť vyplnené pre typ dokladu: Pokladničný doklad, Neplatný doklad."; break;
                case -120: mes = "Suma dane základnej sadzby a Základ základnej sadzby dane musia byť vyplnené obe, alebo ani jedno."; break;
                case -121: mes = "Suma dane zníženej sadzby a Základ zníženej sadzby dane musia byť vyplnené obe, alebo ani jedno"; break;
                case -122: mes = "ID kupujúceho a Typ ID kupujúceho musia byť vyplnené obe, alebo ani jedno."; break;
                case -123: mes = "ID kupujúceho a Typ ID kupujúceho nesmú byť vyplnené pre typ dokladu: Neplatný doklad, Vklad, Výber. "; break;
                case -124: mes = "Číslo paragónu je povinné v prípade evidovania paragónu."; break;
                case -125: mes = "Číslo paragónu môže byť vyplnené iba v prípade evidovania paragónu."; break;
                case -126: mes = "Paragón nie je možné zaevidovať pre typ dokladu: Neplatný doklad, Vklad, Výber."; break;
                case -127: mes = "Typ položky: Kladná nesmie mať zápornú cenu."; break;
                case -128: mes = "Typ položky: Vrátené obaly, Vrátená, Zľava, Odpočítaná záloha, Výmena poukazu nesmie mať kladnú cenu. "; break;
                case -129: mes = "ID predávajúceho a Typ ID predávajúceho musia byť vyplnené obe, alebo ani jedno."; break;
                case -130: mes = "Pre priradenie dane: 20, 10 nesmie byť vyplnená Slovná informácia. "; break;
                case -131: mes = "Pre typ položky: Kladná, Vrátené obaly, Vrátená, Zľava, Odpočítaná záloha nesmie byť vyplnené Číslo jednoúčelového poukazu. "; break;
                case -132: mes = "Nesprávna časová zóna."; break;
                // Code -133 has no counterpart in ThrowEx. It says a parameter for the buyer's
                // unique identifier is not permitted.
                case -133: mes = "Parameter pre unikátny identifikátor kupujúceho nie je povolený"; break;
                default: break;
            }
            // As in ThrowEx, the throw is unconditional and ErrorCode holds the raw negative code.
            throw new CommunicationException(mes) { ErrorCode = code };
        }
    }
}
