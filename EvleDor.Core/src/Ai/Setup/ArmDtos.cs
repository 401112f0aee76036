/*
 * Plain classes that MiniJson fills from ARM and Microsoft Graph JSON replies during setup;
 * ArmClient.Parse deserializes a reply body into one of them, and ArmErrorBody feeds
 * ArmDiagnosis.ErrorCode. String and list properties start as empty values, while nested object
 * properties such as Error, Model, Deprecation, Tags and Properties start as null and need null
 * checks.
 */
using System;
using System.Collections.Generic;

// צורות תשובות ARM ו-Graph לשלבי ההקמה. נקראות על ידי MiniJson, לכן כולן class עם מאפייני {get;set;}.
namespace EvleDor.Core.Ai.Setup {
	public sealed class ArmErrorBody { public ArmErrorDetail Error { get; set; } }
	/// <summary>
	/// An empty Code makes ArmDiagnosis.ErrorCode fall back to the HTTP status.
	/// </summary>
	public sealed class ArmErrorDetail { public string Code { get; set; } = ""; }

	/// <summary>
	/// Wraps list replies whose items sit under a value array; Value starts as an empty list, not
	/// null.
	/// </summary>
	public sealed class ArmList<T> { public List<T> Value { get; set; } = new List<T>(); }

	/// <summary>מנוי Azure ל-management.azure.com/subscriptions.</summary>
	public sealed class ArmSubscription { public string TenantId { get; set; } = ""; public string SubscriptionId { get; set; } = ""; public string DisplayName { get; set; } = ""; public string State { get; set; } = ""; }

	public sealed class ArmTenant { public string TenantId { get; set; } = ""; }

	public sealed class ArmPermission { public List<string> Actions { get; set; } = new List<string>(); public List<string> NotActions { get; set; } = new List<string>(); }

	public sealed class ArmProvider { public string RegistrationState { get; set; } = ""; }

	public sealed class ArmModelEntry { public string Kind { get; set; } = ""; public ArmModel Model { get; set; } }
	public sealed class ArmModel {
		public string Format { get; set; } = "";
		public string Name { get; set; } = "";
		public string Version { get; set; } = "";
		public List<ArmModelSku> Skus { get; set; } = new List<ArmModelSku>();
		public bool IsDefaultVersion { get; set; }
		/// <summary>
		/// Deprecation stays null when the JSON has no deprecation object, so readers check it
		/// before reading Inference.
		/// </summary>
		public ArmDeprecation Deprecation { get; set; }
	}
	public sealed class ArmDeprecation { public string Inference { get; set; } = ""; }
	public sealed class ArmModelSku { public string Name { get; set; } = ""; public string UsageName { get; set; } = ""; }

	public sealed class ArmUsage { public ArmUsageName Name { get; set; } public double CurrentValue { get; set; } public double Limit { get; set; } }
	public sealed class ArmUsageName { public string Value { get; set; } = ""; }

	public sealed class ArmAccount {
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public string Location { get; set; } = "";
		public Dictionary<string, string> Tags { get; set; }
		/// <summary>
		/// Properties and Tags start as null, unlike the string fields above, and stay null if the
		/// reply omits them.
		/// </summary>
		public ArmAccountProperties Properties { get; set; }
	}
	public sealed class ArmAccountProperties { public string Endpoint { get; set; } = ""; public string ProvisioningState { get; set; } = ""; }

	public sealed class ArmDeployment { public ArmDeploymentProperties Properties { get; set; } }
	public sealed class ArmDeploymentProperties {
		public string ProvisioningState { get; set; } = "";
	}

	/// <summary>משתמש Entra מ-Microsoft Graph /users.</summary>
	public sealed class GraphUserList { public List<DirectoryUser> Value { get; set; } = new List<DirectoryUser>(); }
	public sealed class DirectoryUser { public string Id { get; set; } = ""; public string DisplayName { get; set; } = ""; public string UserPrincipalName { get; set; } = ""; }
}
