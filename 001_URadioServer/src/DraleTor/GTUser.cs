namespace URadioServer.DraleTor
{
	internal class GTUser
	{
		private GTManager _manager;

		/// <summary>
		/// User ID for this user.
		/// </summary>
		public uint ID { get; private set; }

		/// <summary>
		/// Name of the User
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Geographical location of the User.
		/// </summary>
		public string Location { get; private set; }

		/// <summary>
		/// Level of UI.
		/// </summary>
		public sbyte Level { get; private set; }

		public GTUser(GTManager manager, uint id, string name, string location, sbyte level)
		{
			_manager=manager;
			ID=id;
			Name=name;
			Location=location;
			Level=level;
		}

		/// <summary>
		/// Replaces name, location and level together; ID is set only by the constructor, so a user
		/// keeps its identity across modifications.
		/// </summary>
		internal void Modify(string name, string location, sbyte level)
		{
			Name=name;
			Location=location;
			Level=level;
		}
	}
}
