/*
 * Mutable bag of settings for creating a database: serializer, restriction, owner, networking,
 * logging and user-control callbacks. No property is checked or defaulted here, so callers must
 * set whatever the factory needs.
 */
using System;
using DataStructure.Config;
using DataStructure.Net;
using DataStructure.Serialization;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace DataStructure
{
	public class DbCreationParam
	{
		public DbId					ShareDbId			{ get; set; }
		public IDataSerializer		Serializer			{ get; set; }
		public Restriction			Restriction			{ get; set; }
		public string				OwnerId				{ get; set; }
		public INetHelper			NetHelper			{ get; set; }
		public Action<string, Exception> WriteErrorLogAction	{ get; set; }
		public Action<ShareSpaceResult>	ShareSpaceResultAction	{ get; set; }
		public UserControlDbInfoContent UserControlDbInfo		{ get; set; }
		public bool							AllowMultipleLogins	{ get; set; }
	}
}
