/*
 * XML shape of the !Auth.conf files CheckAuthentication deserializes: a UserList root of UserItem
 * elements with Name and Password attributes.
 */
using System.Xml.Serialization;

namespace MohicanCommon
{
	[System.Xml.Serialization.XmlRootAttribute("UserList", Namespace="", IsNullable=false)]
	public class ArrayOfUsers
	{
		[System.Xml.Serialization.XmlElementAttribute("UserItem")]
		public UserItemType[] UserItem;
	}

	public class UserItemType
	{
		[System.Xml.Serialization.XmlAttribute]
		public string Name;

		[System.Xml.Serialization.XmlAttribute]
		public string Password;
	}
}
