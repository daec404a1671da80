/*
 * Declares the serializable shape of an invoice list: InvoiceResponse holds results, and each
 * Invoice nests an InvoiceTo, an InvoiceSageData and lists of InvoiceLine and InvoiceExpense, with
 * InvoiceSageData reused at invoice, line and expense level. Member names are the serialized names
 * as spelled, since no DataMember sets Name. Amounts are decimal, so they keep exact digits rather
 * than binary floating point, while every date is a plain string that no code here parses or
 * checks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ExportadorPlanContable
{
    [DataContract]
    public class InvoiceResponse
    {
        [DataMember(Order = 1)]
        public List<Invoice> results { get; set; }
    }

    [DataContract]
    public class Invoice
    {
        [DataMember(Order = 1)]
        public string _id { get; set; }

        /// <summary>
        /// An int, unlike the string identifiers around it; non-numeric or out-of-range input fails
        /// deserialization.
        /// </summary>
        [DataMember(Order = 2)]
        public int invoice_number { get; set; }

        [DataMember(Order = 3)]
        public string invoice_set { get; set; }

        [DataMember(Order = 4)]
        public string reference { get; set; }

        [DataMember(Order = 5)]
        public string type { get; set; }

        /// <summary>
        /// Kept as raw text, so whatever format the sender uses reaches later code unchanged.
        /// </summary>
        [DataMember(Order = 6)]
        public string billing_date { get; set; }

        [DataMember(Order = 7)]
        public string expiration_date { get; set; }

        [DataMember(Order = 8)]
        public decimal total { get; set; }

        [DataMember(Order = 9)]
        public decimal subtotal { get; set; }

        [DataMember(Order = 10)]
        public decimal IRPF_percent { get; set; }

        [DataMember(Order = 11)]
        public decimal IRPF_amount { get; set; }

        /// <summary>
        /// Nested objects and lists stay null when missing from the input, so each must be checked
        /// before use, for example before walking lines.
        /// </summary>
        [DataMember(Order = 12)]
        public InvoiceTo invoice_to { get; set; }

        [DataMember(Order = 13)]
        public InvoiceSageData sage_data { get; set; }

        [DataMember(Order = 14)]
        public List<InvoiceLine> lines { get; set; }

        [DataMember(Order = 15)]
        public List<InvoiceExpense> expenses { get; set; }
    }

    [DataContract]
    public class InvoiceTo
    {
        [DataMember(Order = 1)]
        public string vat_number { get; set; }
    }

    /// <summary>
    /// Every member is a string, numbers and dates included, so leading zeros and formatting are
    /// kept exactly as received.
    /// </summary>
    [DataContract]
    public class InvoiceSageData
    {
        [DataMember(Order = 1)]
        public string company_code { get; set; }

        [DataMember(Order = 2)]
        public string IRPF_accounting { get; set; }

        [DataMember(Order = 3)]
        public string original_billing_date { get; set; }

        [DataMember(Order = 4)]
        public string original_invoice_set { get; set; }

        [DataMember(Order = 5)]
        public string original_invoice_number { get; set; }

        [DataMember(Order = 6)]
        public string tax_code { get; set; }

        [DataMember(Order = 7)]
        public string accounting_code { get; set; }
    }

    [DataContract]
    public class InvoiceLine
    {
        [DataMember(Order = 1)]
        public string description { get; set; }

        /// <summary>
        /// Amounts are not checked against each other here; vat_amount is taken as given, not
        /// computed from tax_base and vat_percent.
        /// </summary>
        [DataMember(Order = 2)]
        public decimal tax_base { get; set; }

        [DataMember(Order = 3)]
        public decimal vat_percent { get; set; }

        [DataMember(Order = 4)]
        public decimal vat_amount { get; set; }

        [DataMember(Order = 5)]
        public decimal surcharge_percent { get; set; }

        [DataMember(Order = 6)]
        public decimal surcharge_amount { get; set; }

        [DataMember(Order = 7)]
        public string vat_account { get; set; }

        [DataMember(Order = 8)]
        public string recargo_account { get; set; }

        [DataMember(Order = 9)]
        public InvoiceSageData sage_data { get; set; }
    }

    [DataContract]
    public class InvoiceExpense
    {
        [DataMember(Order = 1)]
        public string description { get; set; }

        [DataMember(Order = 2)]
        public decimal amount { get; set; }

        [DataMember(Order = 3)]
        public InvoiceSageData sage_data { get; set; }
    }
}
