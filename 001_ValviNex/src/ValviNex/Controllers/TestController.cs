/*
 * Serves fixed and randomly generated JSON under the /Api/v1/Test/Qanoon routes. GetSettings
 * returns one constant document, Sell returns a success flag for any POST, and GetReceipt builds a
 * prescription from the route number plus random amounts. No state is shared between requests, and
 * no action awaits anything, so each one completes synchronously.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

namespace ValviNex.Controllers;

public class TestController : Controller
{   
    #region Qanoon
    /// <summary>
    /// The route templates start with '/', so they are absolute and ignore any controller-level
    /// route prefix.
    /// </summary>
    [HttpGet("/Api/v1/Test/Qanoon/settings")]
    public async Task<IActionResult> GetSettings()
    {
        // With no target type, Newtonsoft returns a JSON token tree held as dynamic, and the
        // literal is parsed again on every call. A malformed edit to the literal therefore
        // surfaces as a JsonReaderException at request time.
        dynamic settingsResponse = Newtonsoft.Json.JsonConvert.DeserializeObject("""

                   {
                      "success": true,
                      "data": {
                        "drugstoreName": "داروخانه دکتر نمونه",
                        "kioskDiscount": 5,
                        "bankAccounts": [
                          {
                            "_id": "5f0812a04c5ff604fc4f0bb6",
                            "bank": "بانک اقتصادنوین",
                            "branch": "شریعتی",
                            "accountNumber": "1234567"
                          },
                          {
                            "_id": "5ff602a04c4f0bc4f602a0b",
                            "bank": "بانک مهر اقتصاد ",
                            "branch": "پاسدار ان",
                            "accountNumber": "686465"
                          },
                          {
                            "_id": "a28b430bdc5ba4bad1a019d",
                            "bank": "بانک تجارت",
                            "branch": "مسجد شاه",
                            "accountNumber": "53692158888"
                          }
                        ],
                        "poses": [
                          {
                            "_id": "5f0812a04c5ff604fc4f0bb6",
                            "bank": "بانک اقتصادنوین",
                            "branch": "شریعتی",
                            "accountNumber": "1234567"
                          },
                          {
                            "_id": "a28b430bdc5ba4bad1a019d",
                            "bank": "بانک تجارت",
                            "branch": "مسجد شاه",
                            "accountNumber": "53692158888"
                          }
                        ],
                        "partners": [
                          {
                            "_id": "5d60fb3ee5c9182648fa516e",
                            "name": "نمونه",
                            "family": "آزمایشی"
                          },
                          {
                            "_id": "bad096b5bbcf5a18b689a231",
                            "name": "صندوق ",
                            "family": "انصار"
                          }
                        ],
                        "tags": [
                          {
                            "_id": "5ba4bad1a019da28b430bdc0",
                            "type": "دارویی"
                          }
                        ],
                        "warehouses": [
                          {
                            "_id": "5bbcf59a231bad0a18b6896b",
                            "name": "انبار مرکزی"
                          }
                        ]
                      }
                    }
            """);
        return Ok(settingsResponse);
    }
    [HttpPost("/Api/v1/Test/Qanoon/sell")]
    public async Task<IActionResult> Sell()
    {
        // The request body is never read or validated, and every POST gets the same response.
        return Ok(new { success = true });
    }
    
        /// <summary>
        /// ulong.Parse throws for a receiptNumber that is not an unsigned base-10 integer or that
        /// exceeds the ulong range.
        /// </summary>
        [HttpGet("/Api/v1/Test/Qanoon/prescription/{receiptNumber}")]
        public async Task<IActionResult> GetReceipt(string receiptNumber)
        {
            Random random = new Random();
            // Next(0, 100) yields 0 to 99, so each amount is a multiple of 10 from 0 to 990.
            decimal megah_beyma = random.Next(0, 100) * 10;
            decimal takhfife_bimeh = random.Next(0, 100) * 10;
            // A third independent draw is added, so cashe ranges from 0 to 2970. For example, 200
            // + 300 + 400 = 900.
            var cashe = megah_beyma + takhfife_bimeh + (random.Next(0, 100) * 10);

            // Continuing that example, mablagh_takhfif_naghdi = 900 − 200 = 700, and
            // mablagh_benefit_bimeh = 900 − 300 − 200 = 400, which always equals the third draw
            // and is never negative. The barcode falls in 1000 to 99999.
            var prescription = new
            {
                _id = Guid.NewGuid().ToString(),
                number = ulong.Parse(receiptNumber),
                barcode = random.Next(1000, 100000),
                type = "221",
                patient =  "5f00603e525cd30fac0a434b",
                takhfife_bimeh = takhfife_bimeh,
                noe_naghdi = cashe, 
                megdare_takhfif_naghdi = megah_beyma,
                mablagh_takhfif_naghdi = cashe - megah_beyma,
                mablagh_benefit_bimeh = cashe - takhfife_bimeh - megah_beyma,
            };
            return Ok(new { success = true , data = prescription });
        }
        #endregion
}
